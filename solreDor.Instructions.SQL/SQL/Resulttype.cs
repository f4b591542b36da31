namespace solreDor.Instructions.SQL {
  /// <summary>
  /// What a DatabaseInstruction hands back: the row count, a data set or the first value.
  /// </summary>
  public enum Resulttype {
    NonQuery,
    DataSet,
    Scalar
  }
}
