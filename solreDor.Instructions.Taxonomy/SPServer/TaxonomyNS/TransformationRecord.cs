namespace solreDor.Instructions.SPServer.TaxonomyNS
{
    using System;

    /// <summary>
    /// A row of TaxonomyInstruction's Map (and the entity of ModelContainer's
    /// TransformationRecords): the term a value becomes, by name (NewValue) or by id (TermId).
    /// </summary>
    [Serializable]
    public class TransformationRecord
    {
        public bool Enabled { get; set; }

        public bool IsObsolete { get; set; }

        public string NewValue { get; set; }

        public Guid TermId { get; set; }
    }
}
