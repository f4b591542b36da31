/*
 * Three states an item can be in: Migrate, DoNotMigrate and Done.
 */
namespace solreDor.Instructions.BO
{
    public enum BusinessAction {
        Migrate,
        DoNotMigrate,
        Done
    }
}
