namespace App.Singletons
{
    /// <summary>
    /// The table of numbers the code hides behind ids. Its values are not in the repository and are
    /// not rebuilt: Get gives the id itself.
    /// </summary>
    public static class ConstantLookup
    {
        public static int Get(int id)
        {
            return id;
        }
    }
}
