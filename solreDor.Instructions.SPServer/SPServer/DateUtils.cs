namespace solreDor.Instructions.SPServer
{
    using System;
    using System.Globalization;

    public static class DateUtils
    {
        /// <summary>
        /// The date (and time) in the text, e.g. "2020-01-02 10:00"; read in the invariant culture.
        /// </summary>
        public static DateTime ParseDate(string text)
        {
            return DateTime.Parse(text, CultureInfo.InvariantCulture);
        }
    }
}
