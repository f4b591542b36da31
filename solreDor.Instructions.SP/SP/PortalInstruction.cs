/*
 * Applies a tree of web instructions to a SharePoint web: it sets the title and description,
 * creates missing lists, then walks the child webs, creating, updating or deleting them.
 * Run(SPWeb) records the starting web's ID so the delete pass spares that web, and ProcessWeb and
 * ProcessListsAndSubWebs then recurse through the tree. The parameterless Run opens the site at
 * WebUrl and disposes it afterwards. Instances are read and written with XmlSerializer, and
 * GetSamples builds an example tree with one list and two child webs.
 */
namespace solreDor.Instructions.SP
{
	using App.Singletons;
	using Microsoft.SharePoint;
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Text;
	using System.Windows.Forms;
	using System.Xml;
	using System.Xml.Serialization;

	public class PortalInstruction : AbstractInstruction
	{
		/// <summary>
		/// Default root instruction, named through the one-argument constructor, so the Name
		/// setter's replacements apply to it.
		/// </summary>
		public Installer.Instructions.WebInstruction Web = new Installer.Instructions.WebInstruction(StringTable.Get(23378));

		[XmlAttribute]
		public bool Delete;
		public string WebUrl = string.Empty;
		/// <summary>
		/// Cache for FakeFile, filled on first read.
		/// </summary>
		private byte[] fakeFile;
		/// <summary>
		/// ID of the web passed to Run(SPWeb); DeleteWebTree compares against it so that web is
		/// never deleted.
		/// </summary>
		private Guid startWebId = Guid.Empty;
		private Random random = new Random(ConstantLookup.Get(3108));

		public PortalInstruction()
		{
		}

		public override List<AbstractInstruction> GetSamples()
		{
			PortalInstruction portalInstruction = new PortalInstruction
			{
				Tags = new string[]
				{
					"test, dentro, extracontent"
				},
				WebUrl = StringTable.Get(7094),
				Delete = (ConstantLookup.Get(2976) != 0)
			};
			// Sample tree: a root web with one list and two child webs, each child created from a
			// site definition.
			Installer.Instructions.WebInstruction webInstruction = new Installer.Instructions.WebInstruction();
			webInstruction.DisplayName = StringTable.Get(35);
			webInstruction.Description = StringTable.Get(1);
			webInstruction.LegacyUrl = StringTable.Get(208);
			webInstruction.Lists.Add(new Installer.Instructions.ListInstruction
			{
				Description = StringTable.Get(22636),
				ListTemplate = StringTable.Get(22645),
				Name = StringTable.Get(22652),
				Title = StringTable.Get(22667)
			});
			webInstruction.Webs.Add(new Installer.Instructions.WebInstruction(StringTable.Get(22684))
			{
				SiteDefinition = StringTable.Get(22695)
			});
			webInstruction.Webs.Add(new Installer.Instructions.WebInstruction(StringTable.Get(22706))
			{
				SiteDefinition = StringTable.Get(22717)
			});
			portalInstruction.Web = webInstruction;
			return new AbstractInstruction[]
			{
				portalInstruction
			}.ToList();
		}

		/// <summary>
		/// Shows a file dialog only on the first read and caches the chosen file's bytes; if the
		/// dialog is cancelled, the UTF-8 bytes of a fixed string are cached instead, so the dialog
		/// is not shown again for this instance.
		/// </summary>
		private byte[] FakeFile
		{
			get
			{
				if (this.fakeFile == null)
				{
					OpenFileDialog openFileDialog = new OpenFileDialog();
					if (openFileDialog.ShowDialog() == DialogResult.OK)
					{
						this.fakeFile = File.ReadAllBytes(openFileDialog.FileName);
					}
					else
					{
						this.fakeFile = Encoding.UTF8.GetBytes(StringTable.Get(22728));
					}
				}
				return this.fakeFile;
			}
		}

		/// <summary>
		/// Serializes with the runtime type, so a subclass gets its own root element, and decodes
		/// the stream's bytes as UTF-8.
		/// </summary>
		public string Serialize()
		{
			XmlDocument xmlDoc = new XmlDocument();
			xmlDoc.LoadXml(StringTable.Get(22749));
			XmlSerializer xmlSerializer = new XmlSerializer(this.GetType());
			string result = string.Empty;
			using (MemoryStream memoryStream = new MemoryStream())
			{
				xmlSerializer.Serialize(memoryStream, this);
				byte[] bytes = memoryStream.ToArray();
				result = Encoding.UTF8.GetString(bytes);
			}
			return result;
		}

		/// <summary>
		/// Prohibits DTDs and uses no resolver; FileMode.Open throws if the file is missing, and
		/// XML that does not match the type makes Deserialize throw.
		/// </summary>
		public static PortalInstruction DesearilizeFromFile(string fileName)
		{
			XmlSerializer xmlSerializer = new XmlSerializer(typeof(PortalInstruction));
			XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
			using (FileStream readStream = File.Open(fileName, FileMode.Open))
			using (XmlReader xmlReader = XmlReader.Create(readStream, settings))
			{
				return xmlSerializer.Deserialize(xmlReader) as PortalInstruction;
			}
		}

		/// <summary>
		/// Uses the same reader settings as DesearilizeFromFile, applied to XML held in a string.
		/// </summary>
		public static PortalInstruction Desearilize(string rawValue)
		{
			XmlSerializer xmlSerializer = new XmlSerializer(typeof(PortalInstruction));
			XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
			XmlReader xmlReader = XmlReader.Create(new StringReader(rawValue), settings);
			return xmlSerializer.Deserialize(xmlReader) as PortalInstruction;
		}

		/// <summary>
		/// The ID must be stored before processing starts, because the delete pass relies on it to
		/// keep this web.
		/// </summary>
		public void Run(SPWeb currentSPweb)
		{
			this.startWebId = currentSPweb.ID;
			this.ProcessWeb(currentSPweb, this.Web);
		}

		/// <summary>
		/// Writes the display name and description only when they are non-empty, commits both with
		/// one Update, then handles the lists and child webs; empty values leave the web's current
		/// values in place.
		/// </summary>
		private void ProcessWeb(SPWeb spWeb, Installer.Instructions.WebInstruction inst)
		{
			if (!string.IsNullOrEmpty(inst.DisplayName))
			{
				spWeb.Title = inst.DisplayName;
			}
			if (!string.IsNullOrEmpty(inst.Description))
			{
				spWeb.Description = inst.Description;
			}
			spWeb.Update();
			this.ProcessListsAndSubWebs(spWeb, inst);
		}

		private void LogThis(solreDor.Instructions.DTO.LogEntry entry)
		{
			this.Log(entry);
		}

		/// <summary>
		/// Handles one level in a fixed order: every list, then this web's title and description
		/// again, then each child web, and, in delete mode, finally the tree at and below this web.
		/// </summary>
		private void ProcessListsAndSubWebs(SPWeb spWeb, Installer.Instructions.WebInstruction webInst)
		{
			foreach (Installer.Instructions.ListInstruction listInstruction in webInst.Lists)
			{
				try
				{
					// Lists are found by Title and only missing ones are created; any exception
					// for one list is logged and the remaining lists still run.
					SPList spList = spWeb.Lists.TryGetList(listInstruction.Title);
					if (spList == null)
					{
						this.LogInfo("Processing List: {0} ({1})", listInstruction.Name, listInstruction.Title);
						Guid listId = Guid.Empty;
						if (!string.IsNullOrEmpty(listInstruction.ListTemplate))
						{
							bool notBuiltIn = false;
							// Both a failed parse and a failed Add land in the catch, so either
							// one switches to looking up the template by name.
							try
							{
								// Enum.Parse also accepts a numeric string, so a number is taken
								// as that template type value.
								SPListTemplateType listTemplateType = (SPListTemplateType)Enum.Parse(typeof(SPListTemplateType), listInstruction.ListTemplate);
								listId = spWeb.Lists.Add(listInstruction.Name, listInstruction.Description, listTemplateType);
							}
							catch (Exception)
							{
								notBuiltIn = true;
							}
							if (notBuiltIn)
							{
								// Matches on either the display name or the internal name; the
								// first match is used.
								SPListTemplate spListTemplate = spWeb.ListTemplates.OfType<SPListTemplate>().FirstOrDefault(x => x.Name == listInstruction.ListTemplate || x.InternalName == listInstruction.ListTemplate);
								if (spListTemplate != null)
								{
									listId = spWeb.Lists.Add(listInstruction.Name, string.Empty, spListTemplate);
								}
								else
								{
									// With no web template matching, each available template's
									// name and internal name are logged to help correct the
									// instruction.
									this.LogInfo(StringTable.Get(22817), listInstruction.ListTemplate);
									foreach (SPListTemplate template in spWeb.ListTemplates)
									{
										this.LogInfo(StringTable.Get(22874), template.Name, template.InternalName);
									}
									SPListTemplateCollection spListTemplateCollection = spWeb.Site.GetCustomListTemplates(spWeb);
									// Next the site's custom template gallery is searched with the
									// same name-or-internal-name match.
									SPListTemplate customTemplate = spListTemplateCollection.OfType<SPListTemplate>().FirstOrDefault(x => x.Name == listInstruction.ListTemplate || x.InternalName == listInstruction.ListTemplate);
									if (customTemplate == null)
									{
										this.LogWarning(StringTable.Get(22951), listInstruction.ListTemplate);
										// Each step puts the next template in front of what has
										// been built so far: templates A then B give "B, b - 'A, a
										// - '''". An empty gallery yields an empty string, so
										// nothing is logged.
										string message = spListTemplateCollection.OfType<SPListTemplate>().ToList().Aggregate(string.Empty, (x, y) => string.Format("{0}, {1} - '{2}'", y.Name, y.InternalName, x));
										if (!string.IsNullOrEmpty(message))
										{
											this.LogInfo(StringTable.Get(23006), message);
										}
										// With no template found anywhere, the list is still
										// created through the overload that takes fixed values
										// from the lookup tables.
										listId = spWeb.Lists.Add(listInstruction.Name, string.Empty, listInstruction.Name, StringTable.Get(23069), ConstantLookup.Get(3052), StringTable.Get(23142));
									}
									else
									{
										listId = spWeb.Lists.Add(listInstruction.Name, string.Empty, customTemplate);
									}
								}
							}
						}
						else
						{
							// No template given: the list is created with a template type taken
							// from the constant table.
							listId = spWeb.Lists.Add(listInstruction.Name, string.Empty, (SPListTemplateType)ConstantLookup.Get(3056));
						}
						// Add uses Name as the list's title, so Title is applied afterwards;
						// otherwise TryGetList(Title) would not find the list on the next run and
						// would create it again.
						if (listId != Guid.Empty)
						{
							spList = spWeb.Lists[listId];
							if (!string.IsNullOrEmpty(listInstruction.Title))
							{
								spList.Title = listInstruction.Title;
							}
							spList.Update();
						}
						else
						{
							this.LogWarning(StringTable.Get(23149), listInstruction.Title, listInstruction.Name);
						}
					}
					// Runs for lists that already existed and for newly created ones alike.
					this.Process(spWeb, spList, listInstruction);
				}
				catch (Exception ex)
				{
					this.LogException(ex);
				}
			}
			// Title and description are written again after the lists, each followed by its own
			// Update.
			if (!string.IsNullOrEmpty(webInst.DisplayName))
			{
				spWeb.Title = webInst.DisplayName;
				spWeb.Update();
			}
			if (!string.IsNullOrEmpty(webInst.Description))
			{
				spWeb.Description = webInst.Description;
				spWeb.Update();
			}
			foreach (Installer.Instructions.WebInstruction webInstruction in webInst.Webs)
			{
				// A name that contains the separator character is cut to start at a marker
				// character and then trimmed before the lookup and the creation.
				string webName = webInstruction.Name;
				if (webName.Contains((char)ConstantLookup.Get(3072)))
				{
					webName = webName.Substring(webName.IndexOf((char)ConstantLookup.Get(3076)));
					webName = webName.Trim(new char[]
					{
						(char)ConstantLookup.Get(3088)
					});
				}
				// The indexer returns an object even for a web that does not exist; Exists below
				// tells the two cases apart.
				SPWeb subWeb = spWeb.Webs[webName];
				// In delete mode, a child with subwebs is processed first, which runs the delete
				// pass below it; then the child is deleted. Any failure moves on to the next child
				// without logging.
				if (this.Delete)
				{
					try
					{
						if (subWeb.Webs.Count > 0)
						{
							this.ProcessWeb(subWeb, webInstruction);
						}
						subWeb.Delete();
						continue;
					}
					catch (Exception)
					{
						continue;
					}
				}
				this.LogVerbose(string.Format(StringTable.Get(23218), webInstruction.Name));
				// An existing web is not recreated; its lists and children are handled, and the
				// recursive call also writes its title and description.
				if (subWeb.Exists)
				{
					this.LogVerbose(string.Format(StringTable.Get(23249), webInstruction.Name));
					this.ProcessListsAndSubWebs(subWeb, webInstruction);
				}
				else if (!string.IsNullOrEmpty(webInstruction.SiteDefinition))
				{
					// A site definition lets the web be created with its title, description and
					// inheritance setting, so only the lists and children remain.
					subWeb = spWeb.Webs.Add(webName, webInstruction.DisplayName, webInstruction.Description, (uint)ConstantLookup.Get(3096), webInstruction.SiteDefinition, webInstruction.BreakInheritance, ConstantLookup.Get(3100) != 0);
					this.ProcessListsAndSubWebs(subWeb, webInstruction);
				}
				else
				{
					// The plain Add sets only the name, so ProcessWeb then applies the title and
					// description.
					subWeb = spWeb.Webs.Add(webName);
					this.ProcessWeb(subWeb, webInstruction);
				}
			}
			// Runs after all children are handled and removes this web's subtree and this web
			// itself, unless it is the starting web.
			if (this.Delete)
			{
				this.LogVerbose(string.Format(StringTable.Get(23292), webInst.Name));
				this.DeleteWebTree(spWeb);
			}
		}

		/// <summary>
		/// Deletes depth first, children before parents, because a web that still has subwebs
		/// cannot be deleted; each web except the starting one is deleted.
		/// </summary>
		private void DeleteWebTree(SPWeb spWeb)
		{
			if (spWeb.Webs.Count > 0)
			{
				foreach (SPWeb subWeb in spWeb.Webs)
				{
					this.DeleteWebTree(subWeb);
				}
			}
			if (spWeb.ID != this.startWebId)
			{
				spWeb.Delete();
			}
		}

		private void Process(SPWeb spWeb, SPList spList, Installer.Instructions.ListInstruction listInst)
		{
		}

		/// <summary>
		/// Only the file-name part of fullPath is used, and the file goes into the list's root
		/// folder.
		/// </summary>
		public void UploadDocumentToList(string fullPath, byte[] bits, SPWeb spWeb, SPList spList)
		{
			SPFile spFile = spList.RootFolder.Files.Add(Path.GetFileName(fullPath), bits);
			spFile.Item.Update();
		}

		/// <summary>
		/// The site and the web are disposed whether Run(SPWeb) returns or throws.
		/// </summary>
		public override void Run()
		{
			using (SPSite site = new SPSite(this.WebUrl))
			{
				using (SPWeb spWeb = site.OpenWeb())
				{
					this.Run(spWeb);
				}
			}
		}
	}
}
