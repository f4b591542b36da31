namespace solreDor.Instructions.SPServer.TaxonomyNS
{
    /// <summary>
    /// Type of Termset exported
    /// </summary>
    public enum TermSetExportType
    {
        /// <summary>
        /// Term export is in CSV format
        /// </summary>
        Csv,
        /// <summary>
        /// Term export is in SPTerm XML format
        /// </summary>
        SPTerm,
        XML = SPTerm
    }

}
