// Namespaces the solreDor.Instructions.SP code imports without using any of their types.
namespace solreDor.Basis
{
}

namespace solreDor.Instructions.SP.EventHandlers
{
}
