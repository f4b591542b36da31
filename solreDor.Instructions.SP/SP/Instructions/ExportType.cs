/*
 * Two export kinds, with implicit values 0 and 1: List, ListItems.
 */
namespace solreDor.Instructions.SP.Instructions
{
    public enum ExportType
    {
        List,
        ListItems,
    }
}
