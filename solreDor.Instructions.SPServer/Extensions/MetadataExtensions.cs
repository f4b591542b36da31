using System.Collections.Generic;
using solreDor.Instructions.BO;
using solreDor.Instructions.SP.Migration;

namespace solreDor.Instructions
{
    public static class MetadataExtensions
    {
        /// <summary>
        /// The values with those of the other list over them: a new list holding the other's values
        /// and the values of keys the other lacks. Neither list changes.
        /// </summary>
        public static List<Metadata> Override(this List<Metadata> metadata, List<Metadata> other)
        {
            return BaseEnvelopeInstruction.MergeMeta(metadata ?? new List<Metadata>(), new List<Metadata>(other ?? new List<Metadata>()));
        }
    }
}
