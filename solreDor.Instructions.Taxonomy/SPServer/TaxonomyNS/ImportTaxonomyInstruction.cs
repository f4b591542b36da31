/*
 * Imports a tree of SPTerm items into one SharePoint term set. Run can first load the terms from a
 * file, then resolves the term store and term set through the shared nativeHelper. It can delete
 * the set's existing terms, and it fills in blank names and labels. It then imports the SPTerm
 * node matching the term set's name, and ImportTerm walks that node's children recursively.
 * Finally it reports every term name now in the set as a DataTable.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Data.EntityClient;
using System.Data.Objects;
using System.Data.Objects.DataClasses;
using System.Data;
using System.IO;
using System.Linq;
using solreDor.Instructions.DTO;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Taxonomy;
namespace solreDor.Instructions.SPServer.TaxonomyNS
{
	/// <summary>
	/// Imports taxonomy terms into a term set.
	/// </summary>
	public class ImportTaxonomyInstruction : AbstractInstruction
{
		#region Data


		/// <summary>
		///  Url of the site where to import the taxonomy
		/// </summary>
	 
		public string SiteUrl;

		/// <summary>
		///  Term store unique identifier
		/// </summary>
	 
		public Guid TermStoreId;

		/// <summary>
		///  Term store set unique identifier
		/// </summary>
	 
		public Guid TermSetId;

	  
		

		/// <summary>
		///  delete all existing terms or not before import
		/// </summary>
	 
		public bool ClearExistingItems;

		/// <summary>
		///  Terms 
		/// </summary>
	 
		public List<SPTerm> Terms;

		/// <summary>
		///  Path where is stored a list of terms
		/// </summary>
	 
		public string TermsPath;

		/// <summary>
		/// Created by Run for the opened site and passed to each ImportTerm call.
		/// </summary>
		private TermStoreHelper nativeHelper;

		#endregion



		#region Methods
		#region Constructeurs
		public ImportTaxonomyInstruction()
		{
			this.SiteUrl = string.Empty;
			 
			this.ClearExistingItems = false;
			 
			this.Terms= new List<SPTerm>();
			 
			this.TermsPath = string.Empty;

		}

		public override List<AbstractInstruction> GetSamples()
		{

			ImportTaxonomyInstruction sample1 = new ImportTaxonomyInstruction{ 
				InstanceId = "b8dbd163-cdbe-4739-aa6c-927294080260", 
				Tags = new string[] {"Imports"}, 
				Terms = new SPTerm[] {
					new SPTerm { 
						Name = "Etat" , 
						Label = "Etat" 
					} 
				}.ToList() 
			};
			
			return (new AbstractInstruction[] {sample1}).ToList();
		}
		
		#endregion
		#region AbstractInstruction methods

		/// <summary>
		/// Main method that executes the instruction
		/// </summary>
		public override void Run()
		{
			// When the file is missing, an error is logged and Run goes on with the terms already
			// held in Terms.
			if (!string.IsNullOrWhiteSpace(this.TermsPath))
			{
				if (File.Exists(this.TermsPath))
				{
					this.Info("Loading terms from disk... '{0}' ", this.TermsPath);
					this.Terms = InstructionCoordinator.FromFile<List<SPTerm>>(this.TermsPath);
				}
				else
				{
					this.Error("File '{0}' not found", this.TermsPath);
				}
			}
			using (SPSite site = new SPSite(this.SiteUrl))
			{
				this.nativeHelper = new TermStoreHelper(site);
				TermStore termStore = nativeHelper.GetTermStore(site, this.TermStoreId);
				 
				TermSet termSet = nativeHelper.GetTermSet(termStore, this.TermSetId);


				if (this.ClearExistingItems)
				{
					// Copied into a list so the count can be logged and the deletions run over a
					// fixed snapshot.
					List<Term> termsToDelete = termSet.GetAllTerms().ToList();
					this.Info( string.Format("Clear existing taxonomy items from '{0}'", termsToDelete.Count));
					foreach (var toDelete in termsToDelete)
					{
						try
						{
							toDelete.Delete();
						}
						catch (Exception e)
						{
							this.Log(e);
						}
						
						// Returning here skips CommitAll below, so deletions made so far in this
						// run are not committed.
						if (this.IsInterruptedByUser())
						{
							return;
						}
					
					}
					termSet.TermStore.CommitAll();
					this.Info("Existing taxonomy clears");
					// Reset so a later Run on this same instance does not clear the set again.
					this.ClearExistingItems = false;
				}


				this.Terms.ForEach(FillInheritedProperties);

				//processs only one termSet at a Time
				var currentTermSet = this.Terms.First(c => c.Name == termSet.Name || c.Terms.Any(t => t.Name == termSet.Name));

				// First throws if no node matches. Example: Terms holds {Name "Root", Terms [{Name
				// "Etat"}]} and the set is named "Etat". Root is matched through its child, fails
				// this case-insensitive check, and the "Etat" node is taken from Root's
				// descendants instead.
				if (!string.Equals(currentTermSet.Name, termSet.Name, StringComparison.CurrentCultureIgnoreCase))
				{
					currentTermSet = currentTermSet.GetAllTerms().First(c => c.Name == termSet.Name);
				}


				foreach (var item in currentTermSet.Terms)
				{
					if (this.IsInterruptedByUser())
					{
						return;
					}
					try
					{
						// A null parent makes these top-level terms of the set. A failing item is
						// logged and the loop moves on to the next one.
						ImportTerm(item, site, termSet, null, nativeHelper);
					}
					catch (Exception e)
					{
						this.Log(e);
						
					}
				
					 
				}

			 
				DataTable report = new DataTable("Report");
			
				report.Columns.Add("Label");



				// The term set is fetched again so the report lists the terms as they stand after
				// the import.
				foreach (Term termReport in nativeHelper.GetTermSet(termStore, this.TermSetId).GetAllTerms().ToList())
				{
					DataRow row = report.NewRow();
					row["Label"] = termReport.Name;
					 


					report.Rows.Add(row);
				}
				report.AcceptChanges();
				this.Report(report);
			}
		}
		/// <summary>
		/// Looks for the label among the set's top-level terms or the parent's children. If found,
		/// an error is logged and nothing is created, but the children are still imported under the
		/// existing term. Otherwise the term is created, with item.Id when it is non-empty, then
		/// committed and refreshed.
		/// </summary>
		internal void ImportTerm(SPTerm item, SPSite site, TermSet termSet, Term parentTerm, TermStoreHelper nativeHelper)
		{
			TermCollection terms = null;
			TermCollection childTerms = null;
			string name;
			if (string.IsNullOrWhiteSpace(item.Label))
			{
				item.Label = item.Name;
			}
			else if (string.IsNullOrWhiteSpace(item.Name))
			{
				item.Name = item.Label;
			}
			Term term = null;
			name = item.Label ?? item.Name;
			if (parentTerm == null)
			{
				term = termSet.Terms.FirstOrDefault(c => c.Name == name);
			}
			else
			{
				childTerms = parentTerm.GetTerms(name, TermConstants.Lcid, false, StringMatchOption.ExactMatch, 5000, true);
				if (childTerms.Count > 0)
				{
					term = childTerms.First();
				}
			}
			if (term != null)
			{
				this.Error("Le terme {0} existe déjà", name);
			}
			else
			{
				terms = termSet.GetTerms(name, false);
				if (terms.Count > 0)
				{
					// A name used elsewhere in the set gets the match count appended. For example,
					// "Etat" with 2 matches becomes "Etat2".
					item.Name = item.Name + terms.Count.ToString();
					this.Error("Le terme '{0}' existe déjà. Renommage en '{1}'", name, item.Name);
				}
				if (parentTerm != null)
				{
					if (item.Id != Guid.Empty)
					{
						term = parentTerm.CreateTerm(item.Name, TermConstants.Lcid, item.Id);
					}
					else
					{
						term = parentTerm.CreateTerm(item.Name, TermConstants.Lcid);
					}
				}
				else if (item.Id != Guid.Empty)
				{
					term = termSet.CreateTerm(item.Name, TermConstants.Lcid, item.Id);
				}
				else
				{
					term = termSet.CreateTerm(item.Name, TermConstants.Lcid);
				}
				// After a rename, the original label is kept as an extra label, so "Etat2" still
				// carries "Etat".
				if (item.Name != item.Label)
				{
					term.CreateLabel(item.Label, TermConstants.Lcid, false);
				}
				term.IsAvailableForTagging = item.IsAvailableForTagging;
				this.Info(string.Format("Le terme '{0}' a été créé avec succès ({1}) ", term.Name, item.Label));
				// Committed before RefreshTaxonomyField so the refresh sees the new term.
				termSet.TermStore.CommitAll();
				nativeHelper.RefreshTaxonomyField(site, term);
			}
			// When a term was created, it becomes the parent of the children. An interrupt stops
			// the remaining siblings and their subtrees.
			foreach (SPTerm child in item.Terms)
			{
				if (this.IsInterruptedByUser())
				{
					return;
				}
				this.ImportTerm(child, site, termSet, term, nativeHelper);
			}
		}
		/// <summary>
		/// Copies Name into a blank Label, or Label into a blank Name, for the term and each term
		/// returned by GetAllTerms. A term with both blank is left unchanged.
		/// </summary>
		private static void FillInheritedProperties(SPTerm term)
		{
			if (string.IsNullOrWhiteSpace(term.Label))
			{
				term.Label = term.Name;
			}
			else if (string.IsNullOrWhiteSpace(term.Name))
			{
				term.Name = term.Label;
			}
			foreach (SPTerm t in term.GetAllTerms())
			{
				if (string.IsNullOrWhiteSpace(t.Label))
				{
					t.Label = t.Name;
				}
				else if (string.IsNullOrWhiteSpace(t.Name))
				{
					t.Name = t.Label;
				}
			}
		}


		#endregion
		#endregion

	}
}
