using System;

namespace solreDor.Instructions.DTO
{
    /// <summary>
    /// Adds nothing; it only gives a term set copy its own type.
    /// </summary>
    [Serializable]
    public class SPTermSet : SPTerm
    {
        /// <summary>
        /// ImportTermGroupInstruction creates the term set when its group lacks it.
        /// </summary>
        public bool CreateTermSetIfNotExists;

    }
}
