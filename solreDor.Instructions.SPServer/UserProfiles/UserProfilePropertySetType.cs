/*
 * Named modes for setting a user profile property, numbered zero through four.
 */
namespace solreDor.Instructions.UserProfiles
{
    public enum UserProfilePropertySetType
    {
        Overwrite = 0,
        Append = 1,
        Clear = 2,
        DoNothing = 3,
        SetIfEmpty = 4
    }
  
}
