namespace solreDor.Instructions.SP.Model
{
    public static class ModelHelper
    {
        /// <summary>
        /// A web's URL below its site collection ("news/sport") from the name SPWebCollection.Names
        /// gives it, without leading or trailing slashes ("" for the root web).
        /// </summary>
        public static string GetSubWebUrl(string name)
        {
            return (name ?? string.Empty).Trim('/');
        }
    }
}
