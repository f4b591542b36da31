/*
 * A string value carried together with the list of values it may take; nothing checks Value
 * against ValidValues.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace solreDor.Instructions
{
    [Serializable]
    [DefaultProperty("Value")]
    public class Prop
    {
        public string[] ValidValues = new string[] { };
        
        public Prop() {  }
        public Prop(string[] validVals) { ValidValues = validVals; }
        /// <summary>
        /// val.ToString() throws on a null val.
        /// </summary>
        public Prop(string val, string[] validVals) { Value = val.ToString(); ValidValues = validVals; }

        public string Value 
        {
            set;
            get;
        }

        public override string ToString()
        {
            // A null Value shows as an empty string.
            return this.Value ?? "";
        }
    }
}
