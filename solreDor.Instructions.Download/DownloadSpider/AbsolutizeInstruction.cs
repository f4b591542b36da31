/*
 * Rewrites relative links in an HTML string into absolute URLs and stores the rewritten markup in
 * Response. Run takes the base address from MigrationMap, downloads the page there when Content is
 * empty, and passes the text to AbsolutizeHtml. AbsolutizeHtml collects link values, resolves each
 * one through AbsolutizeUrl and substitutes the results with ReplaceLink. Content is serialized as
 * a CDATA element through ContentWrap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using solreDor.Instructions.BO;
using solreDor.Instructions.DTO;
using System.Xml;
using System.Xml.Serialization;
using solreDor.Instructions.Helpers;
using Newtonsoft.Json;
using solreDor.Instructions.Download;
using solreDor.Instructions.DownloadSpider.Helpers;
using solreDor.Instructions.SPServer.Helpers;

namespace solreDor.Instructions.DownloadSpider
{
	public class AbsolutizeInstruction : AbstractInstruction
	{
		public string MigrationMap;

		[XmlIgnore]
		public string Content;

		/// <summary>
		/// ReplaceLink only rewrites a link when one of these characters comes directly before it,
		/// so this must be set before AbsolutizeHtml runs.
		/// </summary>
		public char[] UrlDelimiters;

		ResourceHelper rh = ResourceHelper.Get();

		public override List<AbstractInstruction> GetSamples()
		{
			var sample = new AbsolutizeInstruction()
			{
				Tags = new[] { "Absolutize" },
				InstanceId = "aka_test1_test1",
			};

			return new[] { sample }.ToList<AbstractInstruction>();
		}

		/// <summary>
		/// Writes Content as a CDATA section so its markup is not escaped in XML; Content itself is
		/// excluded by XmlIgnore.
		/// </summary>
		[XmlElement("Content")]
		public XmlCDataSection ContentWrap
		{
			get
			{
				return new XmlDocument().CreateCDataSection(Content);
			}
			set
			{
				Content = value.Value;
			}
		}

		public string AbsolutizeUrl(string relativeUrl, string baseUrl)
		{
			bool bailOut = false;
			var url = relativeUrl.Trim();

			// These checks use Contains, so the scheme can appear anywhere in the value; these
			// links and fragment-only links come back unchanged and untrimmed.
			if (url.Contains("mailto:"))
				bailOut = true;
			else if (url.Contains("data:"))
				bailOut = true;
			else if (url.Contains("tel:"))
				bailOut = true;
			else if (url.Contains("javascript:"))
				bailOut = true;
			else if (url.StartsWith("#"))
				bailOut = true;

			if (bailOut)
				return relativeUrl;

			var baseUri = new Uri(baseUrl);
			var newUri = new Uri(baseUri, relativeUrl);
			return newUri.AbsoluteUri;
		}

		public string AbsolutizeHtml(string rawHtml, string currentUrl)
		{
			var urls = rh.GetUrlsOfContent(rawHtml);
			var initialContent = rawHtml;

			if (!rawHtml.Trim().Contains("<html>"))
				initialContent = $@"<html>{rawHtml}</html>";

			var fixLinksGenerator = rh.GetUrlsOfContent(initialContent);
			var docUrls = rh.GetUrlsOfContent(currentUrl, rawHtml, UrlType.NonStrict);

			Log($@"TAGS in generator: {JsonConvert.SerializeObject(urls)} DISTINCT TAGS in generator: {JsonConvert.SerializeObject(fixLinksGenerator)} TAGS in doc: {JsonConvert.SerializeObject(docUrls)}");

			urls = urls.Distinct().ToList();

			Log($@"DISTINCT TAGS in doc: {JsonConvert.SerializeObject(docUrls)}");

			var baseUrl = new Uri(currentUrl);
			var fixLinks = new Dictionary<string, string>();

			foreach(var url in urls)
			{
				var fullUrl = AbsolutizeUrl(url, currentUrl);

				// A result equal to its input needs no rewrite, and the map keeps one entry per
				// original value.
				if (fullUrl == url)
					continue;
				if (fixLinks.ContainsKey(url))
					continue;
				else
					fixLinks.Add(url, fullUrl);
			}

			// Longest keys go first, so "/a/b" is rewritten before "/a"; after that the delimiter
			// is followed by "http…", and the shorter key no longer matches inside it.
			foreach (var link in fixLinks.OrderByDescending(x => x.Key.Length).ToList())
			{
				Log($@"[URL] {link.Key} -> {link.Value}");
				var replaced = ReplaceLink(ref rawHtml, link.Key, link.Value, UrlDelimiters);
				if (!replaced)
				{
					Log($@"Failed to replace link: [{link.Key}]");
				}
			}

			return rawHtml;
		}

		bool ReplaceLink(ref string rawHtml, string urlOld, string urlNew, char[] delimiters)
		{
			var replaced = false;

			// Every occurrence after each delimiter is replaced, and the method returns true if
			// any delimiter matched.
			foreach (var delim in delimiters)
			{
				var oldDel = $@"{delim}{urlOld}";
				var newDel = $@"{delim}{urlNew}";

				if (rawHtml.Contains(oldDel))
				{
					Log($@"{oldDel} -> {newDel}");
					rawHtml = rawHtml.Replace(oldDel, newDel);
					replaced = true;
				}
			}

			return replaced;
		}

		public override void Run()
		{
			// With no MigrationMap the links are made absolute against the fallback address.
			var destination = this.MigrationMap ?? @"http://test45/";

			var docPath = new Uri(new Uri(destination), "pages/site-page4.html").ToString();

			if (String.IsNullOrEmpty(Content))
			{
				Log($@"Loading document");

				string docUrl = null;
				byte[] response;
				string contentType;
				Uri uri = null;

				// If the download fails, Content keeps its null or empty value, and an empty
				// string is absolutized.
				if (rh.AttemptDownload(destination, out docUrl, out response, out contentType, out uri))
				{
					Content = Encoding.UTF8.GetString(response);
				}
			}
			else
			{
				Log($@"Direct content mode.");
			}

			Response = this.AbsolutizeHtml(Content ?? string.Empty, destination);
		}
	}
}
