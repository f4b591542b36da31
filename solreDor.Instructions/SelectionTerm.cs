/*
 * One selection condition: a predicate defaulting to Contains, the text it compares with, and a
 * property carrying its own valid values.
 */
using System;
using System.Linq;
using System.Xml.Serialization;

namespace solreDor.Instructions
{
    public class SelectionTerm
    {
        public EnumProp<SelectionPredicate> Predicate = new EnumProp<SelectionPredicate>( SelectionPredicate.Contains);
        public string Text = "";
        public Prop Property = new Prop();
        /// <summary>
        /// The migration's name of Text: the value the term compares with.
        /// </summary>
        [XmlIgnore]
        public string Argument
        {
            // Being XmlIgnore, Argument adds no element, so only Text is serialized.
            get { return Text; }
            set { Text = value; }
        }
        public SelectionTerm(){ }
        public SelectionTerm(string[] validVals)  { Property = new Prop(String.Empty, validVals); }
        /// <summary>
        /// A null val throws on ToString.
        /// </summary>
        public SelectionTerm(string val, string[] validVals){ Property = new Prop(val.ToString(), validVals); }
    }
}
