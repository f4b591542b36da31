/*
 * Enumerates ten property-setting modes; Clear (value 2) and clear (value 9) are distinct members.
 */
namespace solreDor.Instructions.SPServer
{
    public enum UserProfilePropertySetType
    {
        Overwrite,
        Append,
        Clear,
        DoNothing,
        SetIfEmpty,
        add,
        replace,
        update,
        remove,
        clear
    }
}
