/*
 * Holds one list to create in a web; title, name and template are XML attributes and the
 * description is an element.
 */
namespace Installer.Instructions
{
	using System.Xml;
	using System.Xml.Serialization;

	public class ListInstruction
	{
		[XmlAttribute]
		public string Title;
		[XmlAttribute]
		public string Name;
		[XmlAttribute]
		public string ListTemplate;
		public string Description = string.Empty;

		public ListInstruction()
		{
		}
	}
}
