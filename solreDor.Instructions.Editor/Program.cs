using System;
using System.IO;
using System.Windows.Forms;
using solreDor.Instructions.Server;

namespace solreDor.Instructions.Editor
{
    public static class Program
    {
        /// <summary>
        /// Loads the instruction assemblies lying beside the exe, as the server does (their controls
        /// register in AbstractInstruction.AvailableGUIs), and shows the editor.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            new AssemblyManager().LoadFromPath(new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory));
            Application.EnableVisualStyles();
            Application.Run(new EditorForm());
        }
    }
}
