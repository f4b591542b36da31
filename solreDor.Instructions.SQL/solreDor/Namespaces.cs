// Namespaces that InsertTest names in its usings and that hold nothing.
namespace solreDor.Instructions.SQL.Classes { }
namespace solreDor.Utility.Enums { }
namespace solreDor.SQL.DAC { }
