namespace App.Singletons
{
    /// <summary>
    /// The string table the code hides its strings behind. Its values are not in the repository and
    /// are not rebuilt: Get gives the id itself as text, so the code runs on without them.
    /// </summary>
    public static class StringTable
    {
        public static string Get(int id)
        {
            return id.ToString();
        }
    }
}
