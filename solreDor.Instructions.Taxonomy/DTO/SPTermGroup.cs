/*
 * Carries a term store group's metadata and its term sets as a serializable data object; TermSets
 * starts empty so sets can be added at once, and the properties are plain values with no checks.
 */
namespace solreDor.Instructions.DTO
{
    using System;
    using System.Collections.Generic;

    [Serializable]
    public class SPTermGroup
    {
        #region Fields

        public List<SPTermSet> TermSets = new List<SPTermSet>();

        #endregion Fields

        #region Properties

        public DateTime CreatedDate { get; set; }

        public string Description { get; set; }

        public Guid Id { get; set; }

        public bool IsSiteCollectionGroup { get; set; }

        public bool IsSystemGroup { get; set; }

        public DateTime LastModifiedDate { get; set; }

        public string Name { get; set; }

        #endregion Properties
    }
}
