using System;
using System.ComponentModel;
using System.Xml.Serialization;
using System.Linq;

namespace solreDor.Instructions
{
    [Serializable]
    [DefaultProperty("Value")]
    public class EnumProp<T>
    {
        public EnumProp(){ }
		public EnumProp(T val)
        {
            this.Value = val;
        }

		public T Value {get;set;}

        /// <summary>
        /// The wrapped value itself, for callers that hand it on (a DbType, a direction).
        /// </summary>
        [XmlIgnore]
        public T RealValue
        {
            get { return Value; }
        }

        // An EnumProp stands wherever its value does: assigned from one, compared with one.
        public static implicit operator EnumProp<T>(T val)
        {
            return new EnumProp<T>(val);
        }

        public static implicit operator T(EnumProp<T> prop)
        {
            return prop.Value;
        }
        [XmlAttribute]
        public string ValidValues
        {
            get
            {
                // T must be an enum, or GetNames throws.
                string[] elements = Enum.GetNames(typeof(T));
                var values = string.Empty;
                   
                elements.ToList().ForEach(e =>
                    {
                        // Prepending reverses declaration order: for A, B, C the result is
                        // "C,B,A".
                        values = e + "," + values;
                    });
                
                return  values.TrimEnd(new[] { ',' });
            }
            // XmlSerializer only writes public properties that have a setter, so an empty one is
            // kept.
            set{ } // we need this line so the serializer will come and get the value
        }
    }
    
}
