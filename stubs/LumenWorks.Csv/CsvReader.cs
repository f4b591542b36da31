// Stand-in for the LumenWorks CSV reader (LumenWorks.Framework.IO.Csv.CsvReader), which no
// package registry here serves. Only the members solreDor calls; the parsing is handed on to the
// framework's TextFieldParser (Microsoft.VisualBasic).
using System;
using System.IO;
using Microsoft.VisualBasic.FileIO;

namespace LumenWorks.Framework.IO.Csv
{
    public class CsvReader : IDisposable
    {
        private readonly TextFieldParser parser;
        private readonly string[] headers;
        private string[] record;

        public CsvReader(TextReader reader, bool hasHeaders)
        {
            parser = new TextFieldParser(reader) { TextFieldType = FieldType.Delimited, HasFieldsEnclosedInQuotes = true };
            parser.SetDelimiters(",");
            record = parser.EndOfData ? new string[0] : parser.ReadFields();
            if (hasHeaders)
            {
                headers = record;
                record = null;
            }
            else
            {
                headers = new string[record.Length];
                for (int i = 0; i < headers.Length; i++) headers[i] = "Column" + i;
                pending = true;
            }
        }

        private bool pending;

        public int FieldCount { get { return headers.Length; } }

        public string[] GetFieldHeaders() { return (string[])headers.Clone(); }

        public bool ReadNextRecord()
        {
            if (pending) { pending = false; return true; }
            if (parser.EndOfData) return false;
            record = parser.ReadFields();
            return true;
        }

        public string this[int field]
        {
            get { return field < record.Length ? record[field] : string.Empty; }
        }

        public void Dispose() { parser.Dispose(); }
    }
}
