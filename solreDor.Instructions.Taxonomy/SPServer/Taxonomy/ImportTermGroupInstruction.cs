/*
 * Copies term groups into a SharePoint term store. Run opens the site, picks either its first term
 * store or the one with TermStoreId, and builds a single ImportTaxonomyInstruction that shares the
 * site, store and TermsPath. Each group is found by name or created. Each of its term sets is then
 * found by name, created only when allowed, and handed to that shared instruction to run. All
 * changes are committed once, at the end, while the site is still open.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Data.EntityClient;
using System.Data.Objects;
using System.Data.Objects.DataClasses;
using System.Linq;
using solreDor.Instructions.DTO;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Taxonomy;
using solreDor.Instructions.SPServer.TaxonomyNS;

namespace solreDor.Instructions.SPServer.Taxonomy
{
	/// <summary>
	/// Imports term groups and their term sets.
	/// </summary>
	public class ImportTermGroupInstruction : AbstractInstruction
	{
		#region Data




		/// <summary>
		///  Term groups 
		/// </summary>
		 
		public List<SPTermGroup> Groups;

		/// <summary>
		///  Url of the site where to import the taxonomy
		/// </summary>
		 
		public string SiteUrl;

		/// <summary>
		///  Path where is stored a list of terms
		/// </summary>
		 
		public string TermsPath;

		/// <summary>
		///  Use default term store of site
		/// </summary>
		 
		public bool UseDefaultTermStore;

	  
		/// <summary>
		///  Term store guid id
		/// </summary>
		 
		public Guid TermStoreId;

		private bool processed;


		#endregion



		#region Methods
		#region Constructeurs
		/// <summary>
		/// Starts with no groups and empty strings, so SiteUrl must be set before Run; TermStoreId
		/// is used unless UseDefaultTermStore is set.
		/// </summary>
		public ImportTermGroupInstruction()
		{
			this.Groups = new List<SPTermGroup>();
			 
			this.SiteUrl = string.Empty;
			 
			this.TermsPath = string.Empty;
			 
			this.UseDefaultTermStore = false;

		}

		public override List<AbstractInstruction> GetSamples()
		{
			List<AbstractInstruction> samples = base.GetSamples();

			samples.Add( new ImportTermGroupInstruction{ 
				InstanceId = "dcc57a0e-c6b1-4e26-80ea-12ff42ffda45", 
				Tags = "Imports".Split(new char[]{'{','|','}'})
			}
			);
			return samples;
		}
		
		private void ProcessGroup(SPTermGroup group, TermStoreHelper nativeHelper, SPSite site, TermStore termStore, ImportTaxonomyInstruction inst)
		{
			// Names must match exactly; the first group with that name wins.
			Group termGroup=	termStore.Groups.FirstOrDefault(g => g.Name == group.Name);
			
			if ( termGroup == null)
			{
				this.Info("Group {0} not found. Creating it",group.Name);
				termGroup = termStore.CreateGroup(group.Name);
			}

			group.TermSets.ForEach(termSet =>
			{

				TermSet currentTermSet = termGroup.TermSets.FirstOrDefault(ts => ts.Name == termSet.Name);

				// A missing set without CreateTermSetIfNotExists is skipped, so none of its terms
				// are imported.
				if(currentTermSet==null && termSet.CreateTermSetIfNotExists)
				{
					this.Info("Term set {0} not found. Creating it",termSet.Name);
					currentTermSet = termGroup.CreateTermSet(termSet.Name);
				}
				// The one child instruction is reused for every set, so this flag, TermSetId and
				// Terms are set anew before each run.
				inst.ClearExistingItems = false;
				if (currentTermSet != null)
				{
					// The set's terms, from TermsPath when it is given, else from the set itself.
					inst.TermSetId = currentTermSet.Id;
					inst.Terms = new List<SPTerm> { termSet };
					inst.Run();
				}
			});
		}

		/// <summary>
		/// Makes each group and its term sets in the term store, and imports their terms.
		/// </summary>
		public override void Run()
		{
			using (SPSite site = new SPSite(this.SiteUrl))
			{
				TermStoreHelper nativeHelper = new TermStoreHelper(site);
				// When UseDefaultTermStore is true, TermStoreId is ignored.
				TermStore termStore = this.UseDefaultTermStore ? nativeHelper.GetFirstTermStore(site) : nativeHelper.GetTermStore(site, this.TermStoreId);
				ImportTaxonomyInstruction inst = new ImportTaxonomyInstruction { InstanceId = this.InstanceId, SiteUrl = this.SiteUrl, TermStoreId = termStore.Id, TermsPath = this.TermsPath };
				inst.SetParent(this.NotifyGeneric);
				this.Groups.ForEach(group => ProcessGroup(group, nativeHelper, site, termStore, inst));
				// An exception in any group ends Run before this commit.
				termStore.CommitAll();
			}
		}
		#endregion
		#endregion

	}
}
