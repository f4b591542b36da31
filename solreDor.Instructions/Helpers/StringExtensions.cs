namespace solreDor.Instructions.Helpers
{
    public static class StringExtensions
    {
        /// <summary>
        /// string.Format with the text as the format: "{0} left".FormatWith(3).
        /// </summary>
        public static string FormatWith(this string format, params object[] args)
        {
            return string.Format(format, args);
        }
    }
}
