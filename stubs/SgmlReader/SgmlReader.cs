// Stand-in for the SGML reader Sgml.SgmlReader (an HTML-to-XML reader), which no package
// registry here serves. Compiled into solreDor.Instructions, since it uses the internal enum
// Sgml.CaseFolding. Only the members SGMLClient calls: the HTML is parsed by HtmlAgilityPack, turned
// into an XmlDocument and read back through an XmlNodeReader.
using System;
using System.IO;
using System.Linq;
using System.Xml;
using HtmlAgilityPack;

namespace Sgml
{
    internal class SgmlReader : XmlReader
    {
        private XmlReader inner;

        public string DocType { get; set; }
        public WhitespaceHandling WhitespaceHandling { get; set; }
        public CaseFolding CaseFolding { get; set; }
        public TextReader InputStream { get; set; }

        private XmlReader Inner
        {
            get
            {
                if (inner == null) inner = new XmlNodeReader(Parse());
                return inner;
            }
        }

        private XmlDocument Parse()
        {
            var html = new HtmlDocument();
            html.Load(InputStream);
            var doc = new XmlDocument();
            var top = html.DocumentNode.ChildNodes;
            var elements = top.Where(n => n.NodeType == HtmlNodeType.Element).ToList();
            bool single = elements.Count == 1 && IsName(Fold(elements[0].OriginalName))
                && top.All(n => n.NodeType != HtmlNodeType.Text || string.IsNullOrWhiteSpace(n.InnerText));
            if (single)
            {
                Copy(elements[0], doc, doc);
            }
            else
            {
                // Like an SGML reader with an HTML doctype, content without one root is put under html.
                var root = doc.CreateElement(Fold(string.IsNullOrEmpty(DocType) ? "html" : DocType));
                doc.AppendChild(root);
                foreach (var n in top) Copy(n, root, doc);
            }
            return doc;
        }

        private void Copy(HtmlNode node, XmlNode parent, XmlDocument doc)
        {
            switch (node.NodeType)
            {
                case HtmlNodeType.Element:
                    string name = Fold(node.OriginalName);
                    if (!IsName(name))
                    {
                        foreach (var child in node.ChildNodes) Copy(child, parent, doc);
                        return;
                    }
                    var element = doc.CreateElement(name);
                    foreach (var attribute in node.Attributes)
                    {
                        string attributeName = Fold(attribute.OriginalName);
                        if (IsName(attributeName) && !element.HasAttribute(attributeName))
                            element.SetAttribute(attributeName, HtmlEntity.DeEntitize(attribute.Value ?? string.Empty));
                    }
                    parent.AppendChild(element);
                    foreach (var child in node.ChildNodes) Copy(child, element, doc);
                    break;
                case HtmlNodeType.Text:
                    if (parent is XmlDocument) return;
                    string text = ((HtmlTextNode)node).Text;
                    if (WhitespaceHandling == WhitespaceHandling.None && string.IsNullOrWhiteSpace(text)) return;
                    bool raw = parent.Name == "script" || parent.Name == "style";
                    parent.AppendChild(doc.CreateTextNode(raw ? text : HtmlEntity.DeEntitize(text)));
                    break;
                case HtmlNodeType.Comment:
                    string comment = ((HtmlCommentNode)node).Comment;
                    if (comment.StartsWith("<!--") && comment.EndsWith("-->"))
                    {
                        comment = comment.Substring(4, comment.Length - 7);
                        if (!comment.Contains("--") && !comment.EndsWith("-")) parent.AppendChild(doc.CreateComment(comment));
                    }
                    break;
            }
        }

        private string Fold(string name)
        {
            if (CaseFolding == CaseFolding.ToLower) return name.ToLowerInvariant();
            if (CaseFolding == CaseFolding.ToUpper) return name.ToUpperInvariant();
            return name;
        }

        private static bool IsName(string name)
        {
            try { XmlConvert.VerifyName(name); return !name.Contains(":"); }
            catch (XmlException) { return false; }
        }

        public override int AttributeCount { get { return Inner.AttributeCount; } }
        public override string BaseURI { get { return Inner.BaseURI; } }
        public override int Depth { get { return Inner.Depth; } }
        public override bool EOF { get { return Inner.EOF; } }
        public override bool IsEmptyElement { get { return Inner.IsEmptyElement; } }
        public override string LocalName { get { return Inner.LocalName; } }
        public override string NamespaceURI { get { return Inner.NamespaceURI; } }
        public override XmlNameTable NameTable { get { return Inner.NameTable; } }
        public override XmlNodeType NodeType { get { return Inner.NodeType; } }
        public override string Prefix { get { return Inner.Prefix; } }
        public override ReadState ReadState { get { return Inner.ReadState; } }
        public override string Value { get { return Inner.Value; } }
        public override string GetAttribute(int i) { return Inner.GetAttribute(i); }
        public override string GetAttribute(string name) { return Inner.GetAttribute(name); }
        public override string GetAttribute(string name, string namespaceURI) { return Inner.GetAttribute(name, namespaceURI); }
        public override string LookupNamespace(string prefix) { return Inner.LookupNamespace(prefix); }
        public override bool MoveToAttribute(string name) { return Inner.MoveToAttribute(name); }
        public override bool MoveToAttribute(string name, string ns) { return Inner.MoveToAttribute(name, ns); }
        public override bool MoveToElement() { return Inner.MoveToElement(); }
        public override bool MoveToFirstAttribute() { return Inner.MoveToFirstAttribute(); }
        public override bool MoveToNextAttribute() { return Inner.MoveToNextAttribute(); }
        public override bool Read() { return Inner.Read(); }
        public override bool ReadAttributeValue() { return Inner.ReadAttributeValue(); }
        public override void ResolveEntity() { Inner.ResolveEntity(); }
    }
}
