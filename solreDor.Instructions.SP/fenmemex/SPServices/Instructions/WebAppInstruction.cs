/*
 * Runs a caller-supplied handler for each site collection in a web application. Run resolves the
 * application from WebAppUrl when WebApp is not set, builds each site's URL from the default-zone
 * response URL and the site's relative name, then opens the sites one at a time and raises
 * OnProcessSite. A failure in one site is logged and the loop goes on; Cancelled is checked after
 * each site is opened, so that site is disposed without being processed.
 */
namespace fenmemex.SPServices.Instructions
{
	using App.Singletons;
	using Microsoft.SharePoint;
	using Microsoft.SharePoint.Administration;
	using Microsoft.SharePoint.Utilities;
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using solreDor.Instructions;
	using solreDor.Instructions.DTO;

	public class WebAppInstruction : AbstractInstruction
	{
		public delegate void ProcessSiteHandler(SPSite site);

		[System.Xml.Serialization.XmlIgnore]
		public SPWebApplication WebApp;

		public string WebAppUrl = string.Empty;

		public event ProcessSiteHandler OnProcessSite;

		public WebAppInstruction()
		{
		}

		/// <summary>
		/// The sample is an OnTheFlyInstruction, not an instance of this type.
		/// </summary>
		public override List<AbstractInstruction> GetSamples()
		{
			OnTheFlyInstruction sample = new OnTheFlyInstruction
			{
				Tags = "test, dentro, extracontent".Split(','),
				InstanceId = StringTable.Get(23637)
			};
			sample.WithText(StringTable.Get(23686));
			return new AbstractInstruction[]
			{
				sample
			}.ToList();
		}

		private void ProcessSite(SPSite site)
		{
			// With no subscribers, each site is opened and closed and nothing else happens.
			if (this.OnProcessSite != null)
			{
				this.OnProcessSite(site);
			}
		}

		public override void Run()
		{
			List<string> siteUrls = new List<string>();
			if (this.WebApp == null)
			{
				// Only the application reference is kept; the site opened to find it is disposed
				// here.
				using (SPSite spSite = new SPSite(this.WebAppUrl))
				{
					this.WebApp = spSite.WebApplication;
				}
			}
			string webAppUrl = this.WebApp.AlternateUrls.GetResponseUrl(SPUrlZone.Default).Uri.ToString();
			// All URLs are collected before any site is opened.
			this.WebApp.Sites.Names.ToList().ForEach(s =>
			{
				siteUrls.Add(SPUrlUtility.CombineUrl(webAppUrl, s));
			});
			foreach (string siteUrl in siteUrls)
			{
				using (SPSite spSite = new SPSite(siteUrl))
				{
					if (this.Cancelled)
					{
						break;
					}
					try
					{
						this.ProcessSite(spSite);
					}
					catch (Exception ex)
					{
						this.LogException(ex);
					}
				}
			}
		}
	}
}
