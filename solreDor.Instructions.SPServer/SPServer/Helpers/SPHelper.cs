using System;

namespace solreDor.Instructions.SPServer.Helpers
{
    public static class SPHelper
    {
        /// <summary>
        /// The name with ".aspx" at its end (added when missing).
        /// </summary>
        public static string AddASPXFileExtension(string name)
        {
            return name.EndsWith(FileExtension.ASPX, StringComparison.OrdinalIgnoreCase) ? name : name + FileExtension.ASPX;
        }
    }
}
