/*
 * Activates or deactivates SharePoint features on site collections and webs, driven by
 * serializable lists of URLs and feature instructions. Run first applies each site-level
 * instruction to every URL in Sites, then opens each web selection and applies the web-level
 * instructions, descending into sub-webs when the scope asks for it. Web-level instructions are
 * resolved against the site's feature definitions by id or display name. The resolved values are
 * written back onto the shared FeatureInstruction objects. An exception while handling one web
 * selection is reported, and later selections still run.
 */
namespace fenmemex.SPServices.Instructions
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Web;
    using System.Xml.Serialization;
    using System.ComponentModel;

    using Microsoft.SharePoint;
    using Microsoft.SharePoint.WebControls;
    using Microsoft.SharePoint.Administration;
    using Microsoft.SharePoint.WebPartPages;

    [Serializable]
    public class WebFeaturesInstruction : solreDor.Instructions.AbstractInstruction
    {
        /// <summary>
        /// Setup the sample
        /// </summary>
        /// <returns></returns>
        public override List<solreDor.Instructions.AbstractInstruction> GetSamples()
        {
            string RootWebUrl = "http://localhost";
            // Builds one sample that uses the same URL for the site pass and an All-scope web
            // pass. It has no feature actions, so it only shows an instruction's shape.
            WebFeaturesInstruction sample = new WebFeaturesInstruction();
            sample.WebUrls.Add(new WebSelection { Weburl = RootWebUrl, Scope=WebScope.All });
            sample.Sites.Add(RootWebUrl);
            sample.Tags = new string[] { "" };
            sample.InstanceId = "e72e7e36-4969-4d0f-91c1-e71eaebbe5ba";
            return new[] { (solreDor.Instructions.AbstractInstruction)sample }.ToList();
        }

        /// <summary>
        /// Each selection's URL is opened as a site collection and as the web that URL points to.
        /// Its scope decides whether that web, its sub-webs or both get the actions.
        /// </summary>
        public List<WebSelection> WebUrls = new List<WebSelection>();
        public List<string> Sites = new List<string>();

        public WebFeaturesInstruction()
        {
            this.WebFeatureActions = new List<FeatureInstruction>();
            this.SiteFeatureActions = new List<FeatureInstruction>();
        }
        public List<FeatureInstruction> WebFeatureActions { get; set; }
        public List<FeatureInstruction> SiteFeatureActions { get; set; }

        /// <summary>
        /// Run the instruction
        /// </summary>
        public override void Run()
        {
            // need to do site level features even if the Scope is only for webs, since if we try to activate a weblevel feature
            // that already exists as a site level feature the whole thing goes bust.
            this.Sites.ForEach(this.WithSite);

            this.WebUrls.ToList().ForEach(this.WithWeb);
        }

        /// <summary>
        /// Actions run in list order, so a list of Activate then Deactivate adds the feature and
        /// then removes it again.
        /// </summary>
        private void ApplySiteFeature(SPSite site, FeatureInstruction feature)
        {
            foreach (WebFeatureAction action in feature.Actions)
            {
                if (action == WebFeatureAction.Activate)
                {
                    site.Features.Add(feature.FeatureId, feature.Force);
                }
                else if (action == WebFeatureAction.Deactivate)
                {
                    site.Features.Remove(feature.FeatureId);
                }
            }
        }

        private void ApplyWebFeature(SPSite site, SPWeb web, FeatureInstruction feature, WebScope scope)
        {
            bool valid = true;
            // When both id and name are set, the id lookup fills in the name. The name lookup then
            // replaces the id with the first definition having that display name, which can be a
            // different definition if display names repeat.
            if (feature.FeatureId != Guid.Empty)
            {
                var definition = site.FeatureDefinitions.FirstOrDefault(x => x.Id == feature.FeatureId);
                if (definition == null)
                {
                    this.Warning(string.Format("({0}) seems to be an invalid feature id.", feature.FeatureId));
                    valid = false;
                }
                else
                {
                    // Writes onto the shared instruction, so the value persists into later webs
                    // and selections.
                    feature.FeatureName = definition.DisplayName;
                }
            }
            if (!string.IsNullOrWhiteSpace(feature.FeatureName))
            {
                var definition = site.FeatureDefinitions.FirstOrDefault(x => x.DisplayName == feature.FeatureName);
                if (definition == null)
                {
                    this.Warning(string.Format("({0}) seems to be an invalid feature id.", feature.FeatureName));
                    valid = false;
                }
                else
                {
                    feature.FeatureId = definition.Id;
                }
            }
            // An unknown id or name skips only this web. The sub-web pass below still runs, and each
            // sub-web reports its own warning. Site scope does nothing to the selected web or its
            // sub-webs.
            if (valid && scope != WebScope.Site)
            {
                // Force is passed straight to Features.Add for every Activate in the list.
                feature.Actions.ForEach(action =>
                {
                    if (action == WebFeatureAction.Activate)
                    {
                        web.Features.Add(feature.FeatureId, feature.Force);
                    }
                    else if (action == WebFeatureAction.Deactivate)
                    {
                        web.Features.Remove(feature.FeatureId);
                    }
                });
            }

            // AllWebs and All both act on the selected web as well as its children, because only
            // Site scope is excluded above.
            if ((scope == WebScope.AllWebs || scope == WebScope.All))
            {
                int i = 0;
                // The scope becomes Web before recursing, so only direct children are reached. For
                // example, with child A and grandchild A1 under the selected web, A gets the
                // actions and A1 does not.
                scope = WebScope.Web;
                while (i < web.Webs.Count)
                {
                    this.ApplyWebFeature(site, web.Webs[i], feature, scope);
                    i++;
                }
            }
        }

        private void WithSite(string siteUrl)
        {
            using (var site = new SPSite(siteUrl))
            {
                this.SiteFeatureActions.ForEach(feature => this.ApplySiteFeature(site, feature));
            }
        }

        private void WithWeb(WebSelection selection)
        {
            this.Info(string.Format("Feature Actions for {0}...{1}", selection.Weburl, selection.Scope.ToString()));
            try
            {
                using (SPSite rootSiteCollection = new SPSite(selection.Weburl))
                {
                    // The site collection and the web are both disposed when the using blocks end,
                    // after every web instruction for this selection has run.
                    using (SPWeb rootWeb = rootSiteCollection.OpenWeb())
                    {
                        this.WebFeatureActions.ForEach(feature => this.ApplyWebFeature(rootSiteCollection, rootWeb, feature, selection.Scope));
                    }
                }
            }
            catch (Exception ex)
            {
                this.Error(ex);
            }
            this.Info(string.Format("Feature Actions for {0} completed.", selection.Weburl));
        }
    }

    public class WebSelection
    {
        public string Weburl;
        public WebScope Scope;
    }

    [Serializable]
    public class FeatureInstruction
    {
        public string FeatureName { get; set; }
        public Guid FeatureId { get; set; }
        /// <summary>
        /// Passed as the force argument of every activation made for this instruction.
        /// </summary>
        public bool Force;
        /// <summary>
        /// Applied in list order for each site or web the instruction reaches.
        /// </summary>
        public List<WebFeatureAction> Actions { get; set; }
        public FeatureInstruction() { this.Actions = new List<WebFeatureAction>(); }
    }
}
