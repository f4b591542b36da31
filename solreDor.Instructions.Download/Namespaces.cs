// A namespace that AbsolutizeInstruction names in its usings and that holds nothing.
namespace solreDor.Instructions.GUI { }
