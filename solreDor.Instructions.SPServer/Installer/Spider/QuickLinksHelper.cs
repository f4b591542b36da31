/*
 * Converts a link list embedded in a SharePoint page's HTML into a summary-link web part, and
 * strips header markup from page content. Page HTML is fetched through one shared PageHelper,
 * loaded as XML and searched for a content div by its id or first attribute. The edited tree is
 * then serialized back with GetContent and written to the item. ProcessQuickLinks checks the item
 * out, adds the web part and updates it in the "Header" zone, then commits after rewriting
 * content. RemoveHeader writes content without checking out or committing.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Publishing.WebControls;
using solreDor.Instructions.DTO;
using solreDor.Instructions.SPServer.Helpers;
using System.Linq;
using Microsoft.SharePoint.Publishing.Fields;
using WebPageHelper = solreDor.Instructions.DownloadSpider.Helpers.WebPageHelper;

namespace Installer.Spider
{
    public class QuickLinksHelper : LoggedClass
    {
        /// <summary>
        /// When true, ProcessQuickLinks also deletes the metadata div's parent and the node after
        /// it from the page content before saving.
        /// </summary>
        public bool removeSection = false;
        PageHelper pageHelper = new PageHelper();

        /// <summary>
        /// Maps the text of each child of the "properties" element whose class is "style" to the
        /// child's element name, so the text becomes the link title and the name becomes the URL.
        /// A repeated text keeps its last name. Throws if no "properties" child has a class
        /// attribute equal to "style".
        /// </summary>
        private Dictionary<string, string> FlipXElement(XElement x)
        {
            Dictionary<string, string> dic = new Dictionary<string, string>();
            XElement properties = x.Elements("properties").First(e =>
            {
                IEnumerable<XAttribute> attributes = e.Attributes("class");
                if (attributes.Count() > 0)
                {
                    XAttribute style = attributes.FirstOrDefault(a => a.Value == "style");
                    if (style != null)
                    {
                        return true;
                    }
                }
                return false;
            });
            List<XElement> children = properties.Elements().ToList();
            children.ForEach(child =>
            {
                dic[child.Value] = child.Name.LocalName;
            });

            return dic;
        }

        /// <summary>
        /// Markup is wrapped in a div only when the substring "div" occurs nowhere in it. This is a
        /// plain text test, so a word such as "divider" also counts as present. The loaded document
        /// is reparsed with whitespace preserved, so the content serialized later keeps its
        /// original spacing.
        /// </summary>
        public XElement GetXElem(string rawHtml)
        {
            if (!rawHtml.Contains("div"))
            {
                rawHtml = string.Format("<div id='junk'>{0}</div>", rawHtml);
            }
            XmlDocument doc = WebPageHelper.LoadHtmlDoc(rawHtml);
            return XElement.Parse(doc.OuterXml, LoadOptions.PreserveWhitespace);
        }
        /// <summary>
        /// Reads the item's page content through PageHelper and parses it the same way as raw HTML.
        /// </summary>
        public XElement GetXElem(SPListItem li)
        {
            string rawHtml = pageHelper.GetPageContent(li);
            return GetXElem(rawHtml);
        }


        /// <summary>
        /// Finds the first top-level div whose id equals MSO_ContentDiv, ignoring case, and picks
        /// its header node. The header is the first h2, unless that h2 contains a div or there is
        /// no h2; in those cases the first child div is used instead. The header is then removed by
        /// a string Replace of its inner XML on the whole page content, so every identical run of
        /// markup in the page disappears, not only the header.
        /// </summary>
        public void RemoveHeader(SPListItem li)
        {
            XElement xElem = GetXElem(li);

            IEnumerable<XElement> outerDivs = xElem.Elements("div");
            XElement targeted = outerDivs.FirstOrDefault
            (
                div =>
                div.Attributes("id").FirstOrDefault() != null
                &&
                string.Equals(div.Attributes("id").First().Value, "MSO_ContentDiv", StringComparison.OrdinalIgnoreCase)
            );
            if (targeted != null)
            {
                LogMessage("Found MSO_ContentDiv");
                XElement header = targeted.Elements("h2").FirstOrDefault();
                if (header == null)
                {
                    header = targeted.Elements("div").FirstOrDefault();
                }
                else
                {
                    int count = header.Elements("div").Count();
                    if (count > 0)
                    {
                        header = targeted.Elements("div").FirstOrDefault();
                    }
                }
                if (header != null)
                {
                    string content = GetContent(xElem);
                    string headerHtml = GetContent(header);
                    content = content.Replace(headerHtml, string.Empty);
                    pageHelper.UpdatePageContent(li, content);
                }
            }
        }


        /// <summary>
        /// Builds a summary-link web part from the first child div of the content container and
        /// stores it in the page's Header zone, then rewrites and commits the page content. The
        /// container is the first top-level div whose first attribute contains MSO_ContentDiv,
        /// falling back to one containing T_O_C. If neither exists, or the container has no child
        /// div, the item is left untouched.
        /// </summary>
        public void ProcessQuickLinks(SPListItem li)
        {
            bool update = false;
            XElement xElem = GetXElem(li);

            // A top-level div with no attributes is passed over.
            XElement innerDiv = xElem.Elements("div").FirstOrDefault
                                (
                                    div =>
                                    div.FirstAttribute != null && div.FirstAttribute.Value.Contains("MSO_ContentDiv")
                                );
            if (innerDiv == null)
            {
                innerDiv = xElem.Elements("div").FirstOrDefault
                                (
                                    div =>
                                    div.FirstAttribute != null && div.FirstAttribute.Value.Contains("T_O_C")
                                );
            }
            if (innerDiv != null)
            {
                LogMessage("Found MSO_ContentDiv");
            }
            if (innerDiv != null)
            {
                // The first inner div holds the link metadata; without one there is nothing to
                // convert.
                XElement metadata = innerDiv.Elements("div").FirstOrDefault();
                if (metadata == null) return;

                // Each child's text becomes a link title and its element name the URL; for
                // example, a child element named home with text Start yields a link titled Start
                // pointing to home.
                Dictionary<string, string> configuration = FlipXElement(metadata);

                SummaryLinkWebPart summaryLinkWebPart = CreateSummaryLink(configuration);
                // The same "WPMetadata" string is passed to AddWebPartToWPZone below.
                summaryLinkWebPart.ID = "WPMetadata";

                pageHelper.CheckOut(li);
                pageHelper.AddWebPartToWPZone(li, "WPMetadata", typeof(SummaryLinkWebPart));
                string zone = "Header";
                pageHelper.UpdateWebPart(li, zone, summaryLinkWebPart);
                // From here on the content is rewritten and committed even when removeSection is
                // false, in which case the tree is saved unchanged.
                update = true;

                if (removeSection == true)
                {
                    XElement parent = metadata.Parent;
                    XNode sibling = parent.NextNode;

                    if (sibling.NodeType == System.Xml.XmlNodeType.Element)
                    {
                        sibling = parent.NextNode;
                    }

                    sibling.Remove();
                    parent.Remove();
                    update = true;
                }
            }
            if (update == true)
            {
                // Serializes the edited tree, so any removals made above appear in the saved
                // content, and commits the checked-out file.
                string content = GetContent(xElem);
                pageHelper.UpdatePageContent(li, content);
                pageHelper.CommitChanges(li.File);
            }
        }

        /// <summary>
        /// Returns the node's inner XML without its own start and end tags, so applied to the
        /// parsed root it yields all markup beneath that root.
        /// </summary>
        public string GetContent(XNode elem)
        {
            XmlReader reader = elem.CreateReader();
            reader.MoveToContent();
            return reader.ReadInnerXml();
        }

        /// <summary>
        /// Adds one link per dictionary entry in enumeration order, with the key as title, the
        /// value as URL and the "Default" style on every link.
        /// </summary>
        private SummaryLinkWebPart CreateSummaryLink(Dictionary<string, string> links)
        {
            SummaryLinkWebPart webPart = new SummaryLinkWebPart();
            SummaryLinkFieldValue summaryLinks = new SummaryLinkFieldValue();

            foreach (KeyValuePair<string, string> item in links)
            {
                var sumLink = summaryLinks.SummaryLinks.Add(item.Key);
                sumLink.Style = "Default";
                sumLink.LinkUrl = item.Value;
            }

            webPart.SummaryLinkValue = summaryLinks;

            return webPart;
        }
    }
}
