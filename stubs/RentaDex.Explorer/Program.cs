using System;
using System.Windows.Forms;

namespace RentaDex.Explorer
{
    public static class Program
    {
        /// <summary>Shows the tree of the web application at the URL given (default http://localhost/).</summary>
        [STAThread]
        public static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.Run(new ExplorerForm(args.Length > 0 ? args[0] : "http://localhost/"));
        }
    }
}
