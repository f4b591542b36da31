using System.Globalization;

namespace solreDor.Instructions.Helpers
{
    public static class MathHelper
    {
        /// <summary>
        /// The next value of a one-digit counter (the key names it): 0 to 9, then 0 again.
        /// </summary>
        public static string Increment(string key, string value)
        {
            return ((int.Parse(value, CultureInfo.InvariantCulture) + 1) % 10).ToString(CultureInfo.InvariantCulture);
        }
    }
}
