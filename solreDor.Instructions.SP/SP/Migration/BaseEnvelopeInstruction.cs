using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;
using solreDor.Instructions.BO;
using solreDor.Instructions.DownloadSpider.Helpers;
using solreDor.Instructions.Helpers;
using solreDor.Instructions.SP.Migration;
using fenmemex.SPServices.Instructions;
using Microsoft.SharePoint;


namespace solreDor.Instructions.SP.Migration
{
	/// <summary>
	///     Base class to handle envelopes
	/// </summary>
	public abstract class BaseEnvelopeInstruction : AbstractInstruction
	{

        /// <summary>
		/// Number of parallel threads
		/// </summary>
		public int NumberOfThreads = 1;


		#region Members

		/// <summary>
		/// List of documents by web
		/// Dictionary<webName, SuggestedDocuments>
		/// SuggestedDocuments : key = Original Document Metadata, Value : List of associate suggestion
		/// </summary>        
        Dictionary<string, List<KeyValuePair<DownloadDocument, SPDestination>>> _items;
        /// <summary>
		/// Next instruction
		/// </summary>
		AbstractInstruction _nextInstruction;

        public string SharePointUrl;
		/// <summary>
		/// List of selection terms
		/// </summary>
		public List<SelectionTerm> SelectionTerms = new List<SelectionTerm>();

		/// <summary>
		/// Suggested destinations path
		/// </summary>
		public string EnvelopesPathIn;

		/// <summary>
		/// Suggested destinations path out
		/// </summary>
		public string EnvelopesPathOut;

		/// <summary>
		/// List of suggested envelopes
		/// </summary>
        List<DocEnvelope> _envelopes = null;


		MigrationMapHelper _helper;

		InputHelper _helperInput;
		#endregion

		#region abstract methods

		public abstract void ProcessWeb(AbstractInstruction caller, Microsoft.SharePoint.SPWeb web, List<KeyValuePair<DownloadDocument, SPDestination>> items);

		#endregion

		public virtual bool IsDocument(string fileName)
		{
			var extension = System.IO.Path.GetExtension(fileName).ToLower().TrimStart('.');
			var formats = "gif,jpeg,png,x-png,jpg".Split(',');
			return formats.FirstOrDefault(it=>it.Equals(extension)) ==null;
		}

		public virtual bool IsImage(string fileName)
		{
			var extension = System.IO.Path.GetExtension(fileName).ToLower().TrimStart('.');
			var formats = "jpeg,gif,png,x-png,jpg".Split(',');
			return formats.FirstOrDefault(it => it.Equals(extension)) != null;
		}

		void ProcessWeb(AbstractInstruction pInstruction, Microsoft.SharePoint.SPWeb pWeb)
		{
            
		}

        /// <summary>
        /// Changes and returns dest itself. Keys already in dest keep their dest value, and only
        /// doc entries with new keys are appended.
        /// </summary>
        public static List<Metadata> MergeMeta(List<Metadata> doc, List<Metadata> dest)
		{
			foreach (var docMeta in doc)
			{
				var destMeta = dest.FirstOrDefault(it => it.Key == docMeta.Key);
				if (destMeta == null)
				{
					dest.Add(docMeta);
				}
			}
			return dest;
		}

		void ProcessWeb(Microsoft.SharePoint.SPWeb web, WebActionEventArgs e)
		{
			// The documents were grouped under the web's URL below the site, as AllWebs.Names gives it.
			var docs = _items[web.ServerRelativeUrl.Substring(web.Site.ServerRelativeUrl.TrimEnd('/').Length).Trim('/')];
			ProcessWeb(this, web, docs);
		}

		/// <summary>
		/// Reads the envelopes, selects them by the selection terms, hands each web's documents to
		/// ProcessWeb and writes the envelopes back.
		/// </summary>
		public override void Run()
		{
			_helperInput = new InputHelper() { SharePointUrl = this.SharePointUrl };
			_helperInput.SetParent(NotifyGeneric);
			_items = GetSelection(Envelopes);
			if (_items.Count > 0)
			{
				var iterator = new WebIterator() { SharePointUrl = this.SharePointUrl, NumberOfThreads = this.NumberOfThreads, TargetWebs = _items.Keys.ToList() };
				iterator.SetParent(NotifyGeneric);
				iterator.WebAction += ProcessWeb;
				iterator.Run();
			}
			WriteEnvelopes(Envelopes);
		}

		List<string> _webNames;

		/// <summary>
		/// The web a source document goes to: of the site's webs (their URLs below the site, "" for
		/// the root web), the longest that begins the source's path.
		/// </summary>
		protected string NormalizeName(string sourceName)
		{
			if (_webNames == null)
			{
				using (var site = new SPSite(this.SharePointUrl))
					_webNames = site.AllWebs.Names.ToList();
			}
			Uri uri;
			var path = (Uri.TryCreate(sourceName, UriKind.Absolute, out uri) ? uri.AbsolutePath : sourceName).Trim('/') + "/";
			return _webNames.Where(it => it.Length == 0 || path.StartsWith(it.Trim('/') + "/", StringComparison.OrdinalIgnoreCase))
				.OrderByDescending(it => it.Length).FirstOrDefault() ?? string.Empty;
		}

		/// <summary>
		/// Pages are transformed, images are not.
		/// </summary>
		public virtual bool MustBeSkipped(string sourceUrl)
		{
			return IsImage(sourceUrl);
		}

		[XmlIgnore()]
		public List<DocEnvelope> Envelopes
		{
			get
			{
				// Loads from EnvelopesPathIn only on first access. Setting a value replaces the
				// cache, including a later set back to null, which triggers a reload.
				if (_envelopes == null)
				{
					_envelopes = ReadEnvelopes(this.EnvelopesPathIn);
				}
				return _envelopes;
			}
			set
			{
				_envelopes = value;
			}
		}



		/// <summary>
		/// Given  a list of documents to processs returns the assocated SPWebsite/SPList
		/// </summary>
		/// <param name="documents"></param>
		/// <returns></returns>
		public Dictionary<string, List<KeyValuePair<DownloadDocument, SPDestination>>> GetSelection(List<DocEnvelope> documents)
		{
			// Groups by normalized source name. Each destination becomes its own pair, so a
			// document with three destinations appears three times under its key. A document with
			// no destinations adds no pairs, though its key is still created.
			var selection = _helperInput.GetSelection(documents, this.SelectionTerms);
            
			Trace("Suggestion Computed from input : {0}", Serializer.ToXmlString(selection));
			// Compute the destination
			var byWeb = new Dictionary<string, List<KeyValuePair<DownloadDocument, SPDestination>>>();
			var siteUri = new Uri(this.SharePointUrl);
			selection.ForEach(it =>
				{
					var keyWebName = NormalizeName(it.Source.SourceName);
					List<KeyValuePair<DownloadDocument, SPDestination>> existing;
					if (byWeb.TryGetValue(keyWebName, out existing))
					{
						existing.AddRange(from dest in it.Destinations select new KeyValuePair<DownloadDocument, SPDestination>(it.Source, dest));
						byWeb[keyWebName] = existing;
					}
					else
					{
						byWeb.Add(keyWebName, (from dest in it.Destinations select new KeyValuePair<DownloadDocument, SPDestination>(it.Source, dest)).ToList());
					}

				});
			return byWeb;
		}


        void WriteEnvelopes(List<DocEnvelope> envelopes)
        {
            // Without an output path the input file is overwritten.
            var path = string.IsNullOrEmpty(this.EnvelopesPathOut) ? this.EnvelopesPathIn : this.EnvelopesPathOut;
            var value = Serializer.ToXmlString(envelopes);
            System.IO.File.WriteAllText(path, value);
        }

        List<DocEnvelope> ReadEnvelopes(string path)
        {
            var ret = new List<DocEnvelope>();
            // An empty path or a missing file gives an empty list. A file holding another type
            // gives null, because of the "as" cast.
            if (!string.IsNullOrEmpty(path))
            {
                if (System.IO.File.Exists(path))
                {
                    ret = Deserialize(ret.GetType(), System.IO.File.ReadAllText(path)) as List<DocEnvelope>;
                }
            }
            Trace("Registered {0}", Serializer.ToXmlString(ret));
            return ret;
        }

        void WebHandler_OnBeforeProcess(object target, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only a change to "Source" moves the next instruction on. Other property changes are
            // ignored.
            if (string.Equals(e.PropertyName, "Source"))
            {
                if (_nextInstruction != null)
                {

                    _nextInstruction.Run();
                }
            }
        }
	}
}
