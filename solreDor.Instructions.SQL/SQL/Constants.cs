namespace solreDor.Instructions.SQL {
  public static class Constants {
    /// <summary>
    /// Marks the encrypted part of a connection string (EncodedData.Encrypt writes it).
    /// </summary>
    public const string CryptoToken = "encrypted:";
    /// <summary>
    /// The name of the table a DataSet result is loaded into and handed back as.
    /// </summary>
    public const string TableNameForResultSet = "ResultSet";
  }
}
