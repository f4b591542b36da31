/*
 * Values 0, 1 and 2; ExportImport is its own value, not Export and Import combined.
 */
namespace solreDor.Instructions.SP.Instructions
{
    public enum PortAction
    {
        Export,
        Import,
        ExportImport,
    }
}
