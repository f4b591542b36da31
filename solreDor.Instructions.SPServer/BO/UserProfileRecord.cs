/*
 * Holds one user's name, written as an XML attribute, and that user's list of property values.
 */
namespace solreDor.Instructions.BO
{
    using System.Collections.Generic;
    using System.Xml.Serialization;
    using solreDor.Instructions.SPServer;

    public class UserProfileRecord
    {
        [XmlAttribute]
        public string UserName = "";
        public List<PropertyValue> Properties = new List<PropertyValue>();
    }
}
