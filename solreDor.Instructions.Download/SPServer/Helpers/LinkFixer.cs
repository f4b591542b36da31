using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using solreDor.Instructions.DTO;
using solreDor.Instructions.Helpers;
using solreDor.Instructions.DownloadSpider.Helpers;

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
			var doclist = rh.GetUrlsOfContent(oldUrl, content, UrlType.NonStrict);

			var urlDelimiters = "\"|'".Split(new char[] { '|' }).ToList();
			foreach (var doc in doclist)
			{
				string urlok = null;
				// The keys are documents without their fragment: the link is matched without it
				// and the new address keeps it. A link within the page ("#top") stays as it is.
				var hash = doc.Key.StartsWith("#") ? -1 : doc.Value.IndexOf('#');
				var link = hash < 0 ? doc.Value : doc.Value.Substring(0, hash);

				// Without a comparison function, keys are matched to links ignoring case with
				// invariant culture.
				if (comparisonFunc != null)
					urlok = docs.Keys.FirstOrDefault(k => comparisonFunc(k, link));
				else
					urlok = docs.Keys.FirstOrDefault(k => String.Equals(link, k, StringComparison.InvariantCultureIgnoreCase));
				if (urlok != null)
				{
					this.Log($@"Found it! [{urlok}]");
					bool found = false;
					var docPath = docs[urlok] + (hash < 0 ? "" : doc.Value.Substring(hash));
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

		/// <summary>
		/// Rewrites links that sit before one of the two startFun markers so they point at their
		/// absolute URL; other links are only logged.
		/// </summary>
		public string AbsoluteUrls(string pageUrl, string content)
		{
			ResourceHelper helper = new ResourceHelper();
			Dictionary<string, string> dict = helper.GetResourceUrls(pageUrl, content, UrlType.Absolute);

			foreach (var kvp in dict)
			{
				// mailto, javascript and ftp links are left alone and are not logged as
				// unprocessed.
				if (!kvp.Value.Contains("mailto:") && !kvp.Value.Contains("javascript:") && !kvp.Value.Contains("ftp:"))
				{
					bool handled = false;
					try
					{
						// A link is counted as handled once either marker matches; any exception
						// thrown while rewriting leaves it unhandled, so it is logged.
						handled = HandleLink("c4ScriptCommon.startFun", ref content, kvp.Key, kvp.Value, pageUrl);
						handled = handled || HandleLink("c4ScriptContentCommon.startFun", ref content, kvp.Key, kvp.Value, pageUrl);
					}
					catch { }

					if (!handled)
					{
						this.LogWarning(string.Format("Could not process link {0} ({1}) on page {2}", kvp.Key, kvp.Value, pageUrl));
					}
				}
			}

			try
			{
				// Unescaping runs after the rewrites; if the content holds an invalid escape
				// sequence it is returned unchanged.
				content = Regex.Unescape(content);
			}
			catch (Exception) { }

			// filters
			List<string> filters = new List<string>("ScriptResx.ashx|blank.js".Split(new string[] { "|" }, StringSplitOptions.RemoveEmptyEntries));
			foreach (var item in filters)
			{
				// Blacklisted fragments are only logged and stay in the content.
				if (content.Contains(item))
				{
					this.LogInformation("Blacklisted filter found in content: {0}", item);
				}
			}

			return content;
		}

		/// <summary>
		/// Rewrites links whose resolved URL ends with a key in docs so they point at that key's
		/// new location.
		/// </summary>
		public string UpgradeUrlsBySuffix(string oldUrl, string content, Dictionary<string, string> docs)
		{
			this.LogInformation("Start updating links in previously downloaded content");

			ResourceHelper helper = new ResourceHelper();
			Dictionary<string, string> dict = helper.GetResourceUrls(oldUrl, content, UrlType.Migration);

			List<string> extensions = new List<string>("jpg|gif|png".Split('|'));

			foreach (var kvp in dict)
			{
				// The first key that is a suffix of the URL wins, so with overlapping keys the
				// result follows dictionary order.
				string url = docs.Keys.ToList().FirstOrDefault(i => kvp.Value.EndsWith(i, StringComparison.OrdinalIgnoreCase));
				if (url != null)
				{
					this.LogInformation("Found link to document {0}", url);

					bool isHandled = false;
					string uri = docs[url];

					try
					{
						Uri u = new Uri(new Uri(oldUrl), kvp.Key);
						// A fragment on the original link is carried over; for "a.htm#s2" mapped
						// to "/docs/a.aspx" the result is "/docs/a.aspx#s2".
						if (kvp.Key.Contains("#"))
						{
							uri = uri + u.Fragment;
						}
					}
					catch (Exception) { }

					extensions.ForEach(delegate(string add)
					{
						if (content.Contains(add))
						{
						}
					});

					if (!isHandled)
					{
						this.LogWarning("Link {0} replaced by {1}", kvp.Key, uri);
						// Replacement is plain text, so every occurrence of the old link anywhere
						// in the content changes, not only those inside href attributes.
						content = content.Replace(kvp.Key, uri);
					}
				}
			}

			return content;
		}

		/// <summary>
		/// Matches href="org" followed by the marker id later in the same tag and swaps the href
		/// while keeping the text in between through $1.
		/// </summary>
		private bool HandleLink(string id, ref string content, string org, string link, string pageUrl)
		{
			// org and id are escaped, so a link such as page.aspx?id=1 is matched as it is written.
			string pattern = string.Format("href=\"{0}\"([^>]*){1}", Regex.Escape(org), Regex.Escape(id));
			Regex regTag = new Regex(pattern, RegexOptions.IgnoreCase);
			if (regTag.IsMatch(content))
			{
				// "#top" is reported as handled but never rewritten.
				if (org.ToLower() == "#top")
				{
					return true;
				}

				string target = link;
				if (org.Contains("#"))
				{
					Uri u = new Uri(new Uri(pageUrl), org);
					string fragment = u.Fragment;
					target = new Uri(new Uri(link), fragment).ToString();
				}
				this.LogWarning(string.Format("Hash link {0} replaced by {1}", org, target));

				content = regTag.Replace(content, string.Format("href=\"{0}\"$1{1}", target, id));
				return true;
			}
			return false;
		}
	}
}
