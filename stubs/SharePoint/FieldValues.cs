// Stands in for SharePoint (Microsoft.SharePoint field value classes): URL, user and multi-choice
// values and their text forms ("url, description", "id;#name", ";#a;#b;#") as items keep them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.SharePoint
{
    public class SPFieldUrlValue
    {
        private string url;
        private string description;

        public SPFieldUrlValue() { }

        /// <summary>Reads the text form "url, description" (a comma in the URL is doubled).</summary>
        public SPFieldUrlValue(string fieldValue)
        {
            if (string.IsNullOrEmpty(fieldValue)) return;
            int i = 0;
            while ((i = fieldValue.IndexOf(", ", i, StringComparison.Ordinal)) >= 0 && i > 0 && fieldValue[i - 1] == ',') i += 2;
            if (i < 0)
            {
                url = fieldValue.Replace(",,", ",");
            }
            else
            {
                url = fieldValue.Substring(0, i).Replace(",,", ",");
                description = fieldValue.Substring(i + 2);
            }
        }

        public string Url
        {
            get => url;
            set => url = value;
        }

        public string Description
        {
            get => description;
            set => description = value;
        }

        public override string ToString() => (url ?? string.Empty).Replace(",", ",,") + (description == null ? string.Empty : ", " + description);
    }

    public class SPFieldUserValue
    {
        private readonly int id;
        private readonly string name;

        /// <summary>A user from "id;#name", or from a login name the web then knows as a user.</summary>
        public SPFieldUserValue(SPWeb web, string fieldValue)
        {
            var parts = (fieldValue ?? string.Empty).Split(new[] { ";#" }, StringSplitOptions.None);
            int n;
            if (parts.Length > 1 && int.TryParse(parts[0], out n))
            {
                id = n;
                name = parts[1];
            }
            else
            {
                var user = web.EnsureUser(fieldValue.Trim());
                id = user.ID;
                name = user.Name;
            }
        }

        public override string ToString() => id + ";#" + name;
    }

    public class SPFieldUserValueCollection : List<SPFieldUserValue>
    {
        public SPFieldUserValueCollection() { }

        public override string ToString() => string.Join(";#", this.Select(v => v.ToString()));
    }

    public class SPFieldMultiChoiceValue
    {
        private readonly List<string> choices = new List<string>();

        public SPFieldMultiChoiceValue() { }

        /// <summary>Reads the text form ";#a;#b;#".</summary>
        public SPFieldMultiChoiceValue(string value)
        {
            choices.AddRange((value ?? string.Empty).Split(new[] { ";#" }, StringSplitOptions.RemoveEmptyEntries));
        }

        public int Count => choices.Count;

        public string this[int index] => choices[index];

        public void Add(string choice) => choices.Add(choice);

        public override string ToString() => choices.Count == 0 ? string.Empty : ";#" + string.Join(";#", choices) + ";#";
    }
}
