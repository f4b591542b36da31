/*
 * Turns a serialized list of downloaded documents into serialized envelopes, each pairing a
 * document with its proposed destinations. Run reads the documents from DownloadDocumentPathIn and
 * lets an OnDocumentsLoad handler replace the list. It then wraps each document in a DocEnvelope
 * and hands it, with the site's web paths, to OnProcessDocument, which fills in destinations or
 * cancels it. The remaining envelopes are written as XML to DownloadDocumentPathOut, or over the
 * input file when that is empty. Without an OnProcessDocument handler, each envelope is written
 * with no destinations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using solreDor.Instructions.BO;
using solreDor.Instructions.DownloadSpider.Helpers;
using solreDor.Instructions.DTO;
using solreDor.Instructions.Helpers;
using Microsoft.SharePoint;


namespace solreDor.Instructions.SP.Migration
{
	/// <summary>
	///     Base class to handle downloaded  documents
	///	For each document ,
	/// -> Check if there exist suggestions
	/// -> If not, use the source as the suggestion
	/// -> Auto select the suggestions
	/// -> If not, it is up to the admins to select the suggestions
	/// </summary>
    public abstract class PrepareDownloadDocument : AbstractInstruction
    {
        #region Members
        
        /// <summary>
        ///     Path to input Downloaded documents or to the envelope
        /// </summary>
        public string DownloadDocumentPathIn = string.Empty;
        /// <summary>
        /// SharePoint site url
        /// </summary>
        public string SPSiteUrl = string.Empty;

        /// <summary>
		///     Path to output Downloaded documents or to the envelope
		/// </summary>																						
		public string DownloadDocumentPathOut = string.Empty;

        /// <summary>
        /// Cache for WebNames, filled on first use and kept for the life of the instance.
        /// </summary>
        List<string> _webNames;

        #endregion

        #region Constructor
        /// <summary>
        /// Constructor
        /// </summary>
        protected PrepareDownloadDocument()
            : base()
        {
        }

        /// <summary>
        /// True unless the extension is one of the listed image formats. The test uses the
        /// lower-cased extension without its dot, so "Photo.JPG" gives "jpg" and false, and a name
        /// with no extension gives "" and true.
        /// </summary>
        public virtual bool IsDocument(string fileName)
        {
            var extension = System.IO.Path.GetExtension(fileName).ToLower().TrimStart('.');
            var formats = "gif,jpeg,png,x-png,jpg".Split(',');
            return formats.FirstOrDefault(it => it.Equals(extension)) == null;
        }

        public virtual bool IsImage(string fileName)
        {
            var extension = System.IO.Path.GetExtension(fileName).ToLower().TrimStart('.');
            var formats = "jpeg,gif,png,x-png,jpg".Split(',');
            // Uses the same five formats as IsDocument, so for any name exactly one of the two
            // returns true.
            return formats.FirstOrDefault(it => it.Equals(extension)) != null;
        }

        #region Events

        /// <summary>
        /// Prepossed event
        /// </summary>
        public event PreProcessDocuments OnDocumentsLoad;

        /// <summary>
        /// ProcessDocument
        /// </summary>
        public event ProcessDocumentHandler OnProcessDocument;


        #endregion

        #endregion

        #region Abstract methods
        #endregion

        #region Public methods


        public override void Run()
        {
            // Read destination or write destination
            List<DownloadDocument> documents = ReadDocuments();

            if (OnDocumentsLoad != null)
            {
                Trace("Suggestions before load documents : {0}", Serializer.ToXmlString(documents));
                // The handler's result replaces the list outright, so it may add, drop or reorder
                // documents before envelopes are built.
                documents = OnDocumentsLoad(documents);
                Trace("Suggestions after load documents : {0}", Serializer.ToXmlString(documents));
            }
            // Get the list of destinations
            var envelopes = ComputeSuggestions(documents);
            WriteEnvelopes(envelopes);
        }

        List<string> WebNames 
        {
            get
            {
                if (_webNames == null)
                {
                    // The SPSite is disposed once the names are read; only the built strings
                    // outlive it.
                    using (var spSite = new SPSite(this.SPSiteUrl))
                    {
                        var webs = spSite.AllWebs.Names;
                        _webNames = new List<string>();
                        // Each name gets the site's path in front, as NormalizeName puts it in front
                        // of a source's path, so the two can be prefix-matched.
                        webs.ToList().ForEach(it
                                                  => _webNames.Add(
                                                      string.Concat(spSite.ServerRelativeUrl.TrimEnd('/'), "/", solreDor.Instructions.SP.Model.ModelHelper.GetSubWebUrl(it))));
                    }
                }
                return _webNames;
            }
        }

        /// <summary>
        /// Builds envelopes in input order. Each document gets a fresh args object with Cancel
        /// false, so a cancel drops only that document.
        /// </summary>
        public List<DocEnvelope> GetMap(List<DownloadDocument> docs)
        {
            var ret = new List<DocEnvelope>();

            foreach (var doc in docs)
            {
                var env = new DocEnvelope
                {
                    Source = doc
                };

                var args = new ProcessDownloadDocumentArgs()
                {
                    Cancel = false
                };
                // All documents share the same cached list object, so a handler that edits SPUrls
                // changes it for later documents too.
                args.SPUrls = this.WebNames;
                if (OnProcessDocument != null)
                {
                    // The handler may return a different envelope than the one passed in, and
                    // whatever it returns is kept. With several subscribers, only the last one's
                    // return value reaches env.
                    env = OnProcessDocument(env, doc, args);
                }
                if (!args.Cancel)
                {
                    ret.Add(env);
                }
            }

            return ret;
        }

        public class ProcessDownloadDocumentArgs : System.ComponentModel.CancelEventArgs
        {
            public List<string> SPUrls = new List<string>();
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Returns the XML it wrote. An exception from Emit.OnPreCall is only reported through
        /// Emit.OnError, so the file is written regardless.
        /// </summary>
        string WriteEnvelopes(List<DocEnvelope> envelopes)
        {
            var path = string.IsNullOrEmpty(this.DownloadDocumentPathOut) ? this.DownloadDocumentPathIn : this.DownloadDocumentPathOut;
            var result = Serializer.ToXmlString(envelopes);
            Trace("Bf Write envelopes {0} : {1}", path, result);
            try
            {
                Emit.OnPreCall(this, result);
            }
            catch (Exception ex)
            {
                Emit.OnError(this, ex);
            }
            System.IO.File.WriteAllText(path, result);
            return result;
        }

        List<DocEnvelope> ReadEnvelopes(string path)
        {
            var ret = new List<DocEnvelope>();
            // A null or empty path, or a file that does not exist, yields an empty list rather
            // than an error.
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
        /// <summary>
        ///     Reads the list of document that needs to be processed
        /// </summary>
        List<DownloadDocument> ReadDocuments()
        {
            var documents = new List<DownloadDocument>();
            if (!string.IsNullOrEmpty(this.DownloadDocumentPathIn))
            {
                if (System.IO.File.Exists(this.DownloadDocumentPathIn))
                {
                    // The as cast gives null if Deserialize returns something other than a
                    // List<DownloadDocument>.
                    documents = Deserialize(documents.GetType(), System.IO.File.ReadAllText(this.DownloadDocumentPathIn)) as List<DownloadDocument>;
                }
            }
            Trace("Read Downloaded documents >> {0}", Serializer.ToXmlString(documents));
            return documents;
        }

        List<DocEnvelope> ComputeSuggestions(List<DownloadDocument> docs)
        {
            var suggestions = GetMap(docs);
            // Log
            Trace("Computed Suggestions >> {0}", Serializer.ToXmlString(suggestions));
            return suggestions;
        }

        #endregion

        public delegate List<DownloadDocument> PreProcessDocuments(List<DownloadDocument> docs);

        /// <summary>
        /// Signature of OnProcessDocument: it receives the new envelope, its source document and
        /// per-document args, and returns the envelope to keep.
        /// </summary>
        public delegate DocEnvelope ProcessDocumentHandler(DocEnvelope envelope, DownloadDocument doc, ProcessDownloadDocumentArgs args);
    }
}
