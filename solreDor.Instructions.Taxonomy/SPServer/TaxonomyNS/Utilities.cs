namespace solreDor.Instructions.SPServer.TaxonomyNS
{
    using System.Collections.Generic;
    using System.Diagnostics;

    public static class Utilities
    {
        /// <summary>
        /// The object as XML.
        /// </summary>
        public static string ReadObjectXMLToString(object obj)
        {
            return InstructionCoordinator.Serialize(obj);
        }

        /// <summary>
        /// Writes a line to the operations log (the trace): the text, the path and the numbers.
        /// </summary>
        public static void Operationslogg(string text, string path, List<int> numbers)
        {
            Trace.WriteLine(text + path + " (" + string.Join(", ", numbers) + ")");
        }
    }
}
