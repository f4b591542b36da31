/*
 * Carries one change to a user profile property: its name, serialized as an XML attribute, its
 * values, and the operation to apply, which defaults to replace.
 */
using Microsoft.Office.Server.UserProfiles;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace solreDor.Instructions.SPServer
{
    public class PropertyValue
    {
        [XmlAttribute]
        public string Name;
        public List<string> Values = new List<string>();
        public EnumProp<UserProfilePropertySetType> UpdateType = new EnumProp<UserProfilePropertySetType>(UserProfilePropertySetType.replace);
    }
    
}
