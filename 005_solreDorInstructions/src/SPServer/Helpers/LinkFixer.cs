using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using solreDor.Instructions.DTO;
using solreDor.Instructions.Helpers;

namespace solreDor.Instructions.SPServer.Helpers
{
	public class LinkFixer : LoggedClass
	{
		public LinkFixer()
		{
		}

		/// <summary>
		/// Treat links
		/// </summary>
		public string UpgradeUrls(string oldUrl, string content, Dictionary<string, string> docs, Func<string, string, bool> comparisonFunc)
		{
			Log($@"Upgrading URLs");
			var rh = ResourceHelper.Get();
			var doclist = rh.GetUrlsOfContent(oldUrl, content, DownloadSpider.Helpers.UrlType.NonStrict);

			var tmp = "\"|'";
			var urlDelimiters = tmp.Split(new char[] { '|' }).ToList();
			foreach (var doc in doclist)
			{
				string urlok = null;

				// Without a comparison function, keys are matched to links ignoring case with
				// invariant culture.
				if (comparisonFunc != null)
					urlok = docs.Keys.FirstOrDefault(k => comparisonFunc(k, doc.Value));
				else
					urlok = docs.Keys.FirstOrDefault(k => String.Equals(doc.Value, k, StringComparison.InvariantCultureIgnoreCase));
				if (urlok != null)
				{
					this.Log($@"Found it! [{urlok}]");
					bool found = false;
					var docPath = docs[urlok];
					try
					{
						var uri = new Uri(doc.Value);
						// When the link and the matched key share scheme, host and port, that
						// prefix is stripped from the new path so the link becomes host-relative.
						if (uri.GetLeftPart(UriPartial.Authority) == new Uri(urlok).GetLeftPart(UriPartial.Authority))
						{
							docPath = docPath.Replace(uri.GetLeftPart(UriPartial.Authority), "");
						}
					}
					catch (Exception ex)
					{
						LogException(ex);
					}

					// Each link is tried once with double and once with single quotes, plus the
					// value-attribute form, and found records whether any of them matched.
					urlDelimiters.ForEach(x =>
					{
						var delimitedUrl = $@"=(?<a>{x}){Regex.Escape(doc.Value)}{x}";
						var delimitedUri = $@"<actual value=""{Regex.Escape(doc.Value)}""";

						if (Regex.IsMatch(content, delimitedUrl) || Regex.IsMatch(content, delimitedUri))
						{
							Log($@"Fixing link {doc.Value} -> {Regex.Replace(urlok, "^https://portal.example:8443", "")}");
							// The named group "a" carries the matched quote, so the replacement
							// keeps the same delimiter on both sides of the new path.
							content = Regex.Replace(content, delimitedUrl, $@"=${{a}}{docPath}${{a}}");
							content = Regex.Replace(content, delimitedUri, $@"<actual value=""{docPath}""");
							found = true;
						}
					});

					if (!found)
					{
						// When no quoted form matched, the raw link text is swapped everywhere in
						// the content, which can also hit text outside attributes.
						Log($@"Link <{doc.Key}> not fixed. Assuming page has some non-resolvable javascript in tags, replacing it with <{docPath}>");
						content = content.Replace(doc.Key, docPath);
					}
				}
				else
				{
					Log($@"Failed to find URL [{doc.Value}]!!!");
				}
			}

			return content;
		}

		// This version just plugs the URL into the old style function
		public string UpgradeUrls(string oldUrl, string content, Dictionary<string, string> docs)
		{
			Func<string, string, bool> comparisonFunc = (x, y) =>
			{
				return String.Equals(x, y, StringComparison.InvariantCultureIgnoreCase);
			};

			return UpgradeUrls(oldUrl, content, docs, comparisonFunc);
		}
	}
}
