/*
 * Describes a web to create or update, nested through Webs into a tree that also carries the lists
 * for each web, and read or written by XmlSerializer with its scalar settings as attributes. The
 * Name setter removes or swaps fixed substrings taken from the string table, so a stored name can
 * differ from the one assigned. CalcChildrenLocalPath needs the root's LocalPath set first,
 * because each child's path is built from its parent's.
 */
namespace Installer.Instructions
{
	using App.Singletons;
	using System;
	using System.Collections.Generic;
	using System.Xml.Serialization;
	using solreDor.Instructions;

	public class WebInstruction
	{
		public List<WebInstruction> Webs = new List<WebInstruction>();

		public List<ListInstruction> Lists = new List<ListInstruction>();
		[XmlAttribute]
		public bool BreakInheritance;
		private string name = string.Empty;
		private string localPath;
		private string legacyUrl;
		private string displayName;
		private string description;
		private string siteDefinition;

		public WebInstruction(string Name)
		{
			this.Name = Name;
		}

		public WebInstruction()
		{
		}

		/// <summary>
		/// Walks the subtree depth first: each child's LocalPath is formatted from this web's
		/// LocalPath and the child's Name, and then the child recurses, so grandchildren build on
		/// the parent's new path.
		/// </summary>
		public void CalcChildrenLocalPath()
		{
			string format = StringTable.Get(21675);
			foreach (WebInstruction webInstruction in this.Webs)
			{
				webInstruction.LocalPath = string.Format(format, this.LocalPath, webInstruction.Name);
				webInstruction.CalcChildrenLocalPath();
			}
		}

		[XmlAttribute]
		public string Name
		{
			get
			{
				return this.name;
			}
			set
			{
				// Assigning null throws here, because Replace is called on the value; the four
				// replacements run in order, so each one sees the output of the earlier ones.
				this.name = value.Replace(StringTable.Get(23447), string.Empty).Replace(StringTable.Get(23450), string.Empty).Replace(StringTable.Get(1456), StringTable.Get(23453)).Replace(StringTable.Get(23456), string.Empty);
			}
		}

		[XmlAttribute]
		public string LocalPath
		{
			get
			{
				return this.localPath;
			}
			set
			{
				this.localPath = value;
			}
		}

		[XmlAttribute]
		public string LegacyUrl
		{
			get
			{
				return this.legacyUrl;
			}
			set
			{
				this.legacyUrl = value;
			}
		}

		[XmlAttribute]
		public string DisplayName
		{
			get
			{
				return this.displayName;
			}
			set
			{
				this.displayName = value;
			}
		}

		[XmlAttribute]
		public string Description
		{
			get
			{
				return this.description;
			}
			set
			{
				this.description = value;
			}
		}

		[XmlAttribute]
		public string SiteDefinition
		{
			get
			{
				return this.siteDefinition;
			}
			set
			{
				this.siteDefinition = value;
			}
		}
	}
}
