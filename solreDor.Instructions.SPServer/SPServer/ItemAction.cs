/*
 * Enumerates three item operations, Copy, Move and Delete, with implicit values 0 to 2.
 */
namespace solreDor.Instructions.SPServer
{
    public enum ItemAction
    {
        Copy,
        Move,
        Delete
    }
}
