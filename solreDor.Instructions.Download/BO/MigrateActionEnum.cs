/*
 * Defines three migrate actions as enum values numbered 0 to 2.
 */
namespace solreDor.Instructions.BO
{
    public enum MigrateActionEnum
    {
        /// <summary>
        /// Being 0, ToSharePoint is the default for an unset field.
        /// </summary>
        ToSharePoint,
        FixLinks,
        AbsoluteUrls
    }
}
