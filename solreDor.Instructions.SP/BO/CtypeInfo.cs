using System.Collections.Generic;

namespace solreDor.Instructions.BO
{
    /// <summary>
    /// What BaseCTypeSetUp provisions for one content type: its fields, its event receivers and its
    /// form templates.
    /// </summary>
    public class CtypeInfo
    {
        public List<string> Fields = new List<string>();
        public List<string> EventReceivers = new List<string>();
        public string DisplayFormTemplateName;
        public string EditFormTemplateName;
        public string NewFormTemplateName;
    }
}
