/*
 * Uploads bytes to a SharePoint URL, overwriting a file that is already there or adding a new one,
 * and handles check-out for lists that force it. Unless Bytes was set beforehand, the content is
 * read from LocalFilePath at run time; Bytes is left out of XML, so a deserialized instance loads
 * its content from disk.
 */
namespace solreDor.Instructions.SP
{
	using App.Singletons;
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using Microsoft.SharePoint;
	using solreDor.Instructions;

	public class UploadFileInstruction : SPInstruction
	{
		[System.Xml.Serialization.XmlIgnore]
		public byte[] Bytes;

		public string LocalFilePath = string.Empty;
		public string Url = string.Empty;

		public UploadFileInstruction()
		{
		}

		public override List<AbstractInstruction> GetSamples()
		{
			UploadFileInstruction sample = new UploadFileInstruction
			{
				Tags = "test, dentro, extracontent".Split(','),
				LocalFilePath = StringTable.Get(23459),
				Url = StringTable.Get(23482),
				InstanceId = StringTable.Get(23549)
			};
			return new AbstractInstruction[]
			{
				sample
			}.ToList();
		}

		public override void Run()
		{
			// Read only once; later runs of the same instance reuse these bytes even if the local
			// file changes.
			if (this.Bytes == null)
			{
				this.Bytes = File.ReadAllBytes(this.LocalFilePath);
			}
			this.UploadFile(this.Url, this.Bytes);
		}

		public void UploadFile(string url, byte[] content)
		{
			using (SPSite spSite = new SPSite(url))
			{
				using (SPWeb spWeb = spSite.OpenWeb())
				{
					// GetFile returns an object even for a missing file; Exists decides between
					// overwriting and adding.
					SPFile spFile = spWeb.GetFile(url);
					SPList spList = null;
					if (spFile.Exists)
					{
						spList = spWeb.Lists[spFile.ParentFolder.ParentListId];
						// A list that forces check-out needs the file checked out before it is
						// edited.
						if (spList.ForceCheckout)
						{
							spFile.CheckOut();
						}
						this.LogInfo(StringTable.Get(23572), spFile.Name);
						spFile.SaveBinary(content, ConstantLookup.Get(3140) != 0);
					}
					else
					{
						// A new file in a list that forces check-out comes checked out, so it is
						// checked in below as well.
						spFile = spFile.ParentFolder.Files.Add(url, content);
						spList = spWeb.Lists[spFile.ParentFolder.ParentListId];
					}
					spFile.Update();
					// The check-in applies to both branches, so the saved content is checked in
					// whether the file was overwritten or added.
					if (spList != null && spList.ForceCheckout)
					{
						spFile.CheckIn(string.Empty);
					}
				}
			}
		}
	}
}
