/*
 * Adds web-part actions to a SharePoint editor's object tree: exporting, importing, adding,
 * moving, opening, closing and deleting web parts on pages, and exporting pages or folders as
 * module features. GetUIOptions decides which of these actions are visible for a node. Simple
 * actions work directly on the web part manager. The dialog actions cast the wrapper and, for page
 * edits, may ask the user to confirm a file that needs check out. They then hand a UIMethodInvoker
 * a nested WPHelper and a WPHelper method found by name, and the dialog's editors fill in that
 * method's parameters. Shared static helpers at the end export, name, place and delete web parts
 * for both paths.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using System.Linq;
using System.Xml;
using System.Text;
using System.Reflection;
using System.Drawing;
using System.Collections.Generic;

using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;

using RentaDex.Core.ActionProvider;
using RentaDex.Core.HierarchyProvider;
using RentaDex.Core.Design;
using RentaDex.Core.Forms;
using RentaDex.SharePoint.WPEditor.Helpers;
using RentaDex.SharePoint.Helpers;
using RentaDex.Core.DesignControls;

using WebPart = System.Web.UI.WebControls.WebParts.WebPart;
using PersonalizationScope = System.Web.UI.WebControls.WebParts.PersonalizationScope;
using WebPartExportMode = System.Web.UI.WebControls.WebParts.WebPartExportMode;

namespace RentaDex.SharePoint.WPEditor.Providers
{
    /// <summary>
    /// Each public action takes a tree node, the wrapper of the selected object and the action
    /// name, and returns an ActionResult. Actions that stop before doing anything return
    /// ActionResult.None; every other path returns ActionResult.Default.
    /// </summary>
    public class WPActionProvider : IActionProvider
    {
        /// <summary>
        /// Keeps nothing from the UI context. Actions read UIContext.Current.MainForm whenever they
        /// need an owner window for dialogs.
        /// </summary>
        public void Initialize(UIContext uiContext)
        {
        }

        /// <summary>
        /// Does no routing of its own and returns ActionResult.Default for every method name.
        /// </summary>
        public ActionResult Dispatch(HierarchyNode node, ObjectWrapper wrapper, string method)
        {
            return ActionResult.Default;
        }

        /// <summary>
        /// Only the page-level web-part actions and the open/close pair get custom visibility.
        /// Every other action name falls through to UIActionOptions.Default.
        /// </summary>
        public UIActionOptions GetUIOptions(HierarchyNode node, ObjectWrapper wrapper, string method)
        {
            // These three actions act on a page's web parts, so they require the wrapped object to
            // be an SPFile.
            if (
                method == "ExportAllWebParts"
                || method == "ImportWebParts"
                || method == "AddWebParts"
                )
            {
                // The extension check ignores case, so "Home.ASPX" shows the actions and
                // "Doc.docx" hides them.
                return new UIActionOptions()
                {
                    Visible = string.Compare(".aspx", Path.GetExtension(((SPFile)wrapper.PrimaryObject).Name), true) == 0
                };
            }
            else if (method == "CloseWebPart" || method == "OpenWebPart")
            {
                // The action shows only when the part is not already in the target state. For
                // CloseWebPart on an open part, IsClosed (false) equals false, so the inner test
                // is true and Visible becomes false==false... evaluated as (false == true) ==
                // false, which is true. For OpenWebPart on an open part, (false == false) == false
                // gives false, so the item is hidden.
                return new UIActionOptions()
                {
                    Visible = (((WPObjectWrapper)wrapper).WebPart.IsClosed == (method == "CloseWebPart")) == false
                };
            }

            return UIActionOptions.Default;
        }
        /// <summary>
        /// Imports web parts into the selected page from a module elements file. The dialog's
        /// file-element list starts empty and is filled only after a module path is chosen.
        /// </summary>
        public ActionResult ImportWebPartsFromModule(HierarchyNode node, ObjectWrapper wrapper, string method)
        {
            var fileWrapper = (FileObjectWrapper)wrapper;

            // A true result means the page needs check out and the user declined, so nothing is
            // opened.
            if (CheckFileRequiresCheckOut((SPFile)fileWrapper.PrimaryObject))
            {
                return ActionResult.None;
            }

            WPHelper helper = new WPHelper(fileWrapper);
            UIMethodInvoker invoker = new UIMethodInvoker();
            // The closure captures this variable. PropertyChangedMethod replaces it once a module
            // path is known, so the initial empty list is only a placeholder.
            var selectData = new SingleSelectData() 
            { 
                DataSource = new string[] { }, 
                SelectedValue = null 
            };

            // The keys of ParamEditorSettingsMap are the parameter names of
            // WPHelper.ImportWebPartsFromModule, so the two must be kept in step. GetMethod also
            // returns null if the helper method is renamed.
            invoker.UIExecute(new UIMethodInvokerSettings()
                {
                    DialogCaption = "Import web parts from module file",
                    Instance = helper,
                    Method = typeof(WPHelper).GetMethod("ImportWebPartsFromModule"),
                    EditorOptions = UIInvokeEditorOptions.All,
                    ParamEditorSettingsMap = new Dictionary<string, UIEditorSettings>() 
                    {
                        { "elementsPath", new UIEditorSettings(typeof(FileNameEditor), 1, "", "Select module file") },
                        { "fileUrl", new UIEditorSettings(typeof(InplaceSingleSelectEditor), 1, selectData, "Select file element") }
                    },
                    ValidationMethod = (snd, vargs) => 
                    {
                        // Validation runs per parameter name. Any parameter not listed here is
                        // accepted as it is.
                        switch (vargs.ParamName) 
                        {
                            case "elementsPath":
                                ValidateEmpty(vargs, "Module file path");
                                break;
                            case "fileUrl":
                                ValidateEmptySelectData(vargs, "File element");
                                break;
                        }
                    },
                    PropertyChangedMethod = (snd, pcargs) => 
                    {
                        // Only a change of the module path reloads the file elements. Edits to the
                        // fileUrl selection itself pass through untouched.
                        if (pcargs.PropertyName == "elementsPath")
                        {
                            if (pcargs.NewValue == null) 
                            {
                                return;
                            }
                            string path = pcargs.NewValue.ToString();
                            if (string.IsNullOrEmpty(path)) 
                            {
                                return;
                            }

                            ModuleFeatureHelper mh = new ModuleFeatureHelper();
                            // Reads the candidate file URLs for this page out of the chosen module
                            // file. An empty array still replaces the list.
                            string[] urls = mh.GetModuleFileUrls((SPFile)fileWrapper.PrimaryObject, path);

                            // The first URL is preselected when any exist. With no URLs,
                            // SelectedValue is null and the fileUrl validation rejects the dialog.
                            selectData = new SingleSelectData() 
                            { 
                                DataSource = urls, 
                                SelectedValue = urls.Length > 0 ? urls[0] : null 
                            };
                            // Pushes the new list into the fileUrl editor. NeedsRefresh asks the
                            // dialog to redraw it.
                            pcargs.UpdatePropertyValues["fileUrl"] = selectData;
                            pcargs.NeedsRefresh = true;
                        }
                    }
                });

            return ActionResult.Default;
        }

        /// <summary>
        /// Exports the files of a folder, or of a web's root folder, as a module feature. The user
        /// picks which files to include, or exports all of them.
        /// </summary>
        public ActionResult ExportFolderModuleFeature(HierarchyNode node, ObjectWrapper wrapper, string method)
        {
            SPFolder folder = null;
            // A web node stands for its root folder. Any other wrapped object is cast to SPFolder
            // and must be one.
            if (wrapper.PrimaryObject is SPWeb)
            {
                folder = ((SPWeb)wrapper.PrimaryObject).RootFolder;
            }
            else
            {
                folder = (SPFolder)wrapper.PrimaryObject;
            }

            WPHelper helper = new WPHelper(folder);
            // Only file names are offered, sorted alphabetically. The chosen names reach
            // WPHelper.ExportFolderModuleFeature as strings.
            var multiSelectData = new MultiSelectData()
            {
                DataSource = folder.Files.Cast<SPFile>().Select(f => f.Name).OrderBy(s => s).ToArray(),
                SelectedValues = new string[] { },
            };

            UIMethodInvoker invoker = new UIMethodInvoker();
            invoker.UIExecute(new UIMethodInvokerSettings()
            {
                DialogCaption = "Export module feature",
                DialogSize = new Size(460, 560),
                Instance = helper,
                Method = typeof(WPHelper).GetMethod("ExportFolderModuleFeature"),
                EditorOptions = UIInvokeEditorOptions.All,
                ParamEditorSettingsMap = new Dictionary<string, UIEditorSettings>() 
                    { 
                        { "exportFolder", new UIEditorSettings(typeof(FolderNameEditor), 1, "", "Select export folder") },
                        { "featureID", new UIEditorSettings(Guid.NewGuid(), "Feature ID") },
                        { "featureTitle", new UIEditorSettings("My feature", "Feature title") },
                        { "selectData", new UIEditorSettings(typeof(InplaceSimpleMultiSelectEditor), 10, multiSelectData, "Choose files to export") },
                        { "exportAllFiles", new UIEditorSettings(typeof(InplaceBoolEditor), value: true, label: "Export all files") },
                        { "exportElementsOnly", new UIEditorSettings(typeof(InplaceBoolEditor), value: false, label: "Export elements file only") },
                        { "exportWebPartIDs", new UIEditorSettings(typeof(InplaceBoolEditor), value: false, label: "Export WP IDs (required for wpz WPs)") },
                    },
                ValidationMethod = (snd, vargs) => {
                    // Only the export folder is required. The feature ID, title and flags all
                    // carry usable defaults.
                    switch (vargs.ParamName)
                    {
                        case "exportFolder":
                            ValidateEmpty(vargs, "Export folder");
                            break;
                    }
                }

            });


            return ActionResult.Default;
        }

        /// <summary>
        /// Exports a single page as a module feature. It uses the same settings as the folder
        /// export but has no file selection.
        /// </summary>
        public ActionResult ExportModuleFeature(HierarchyNode node, ObjectWrapper wrapper, string method)
        {
            FileObjectWrapper fileWrapper = (FileObjectWrapper)wrapper;

            WPHelper helper = new WPHelper(fileWrapper);

            UIMethodInvoker invoker = new UIMethodInvoker();
            invoker.UIExecute(new UIMethodInvokerSettings()
            {
                DialogCaption = "Export module feature",
                Instance = helper,
                Method = typeof(WPHelper).GetMethod("ExportModuleFeature"),
                EditorOptions = UIInvokeEditorOptions.All,
                ParamEditorSettingsMap = new Dictionary<string, UIEditorSettings>()
                {
                    { "exportFolder", new UIEditorSettings(typeof(FolderNameEditor), 1, "", "Select export folder") },
                    { "featureID", new UIEditorSettings(Guid.NewGuid(), "Feature ID") },
                    { "featureTitle", new UIEditorSettings("My feature", "Feature title") },
                    { "exportElementsOnly", new UIEditorSettings(typeof(InplaceBoolEditor), value: false, label: "Export elements file only") },
                    { "exportWebPartIDs", new UIEditorSettings(typeof(InplaceBoolEditor), value: false, label: "Export WP IDs (required for wpz WPs)") },
                },
                ValidationMethod = (snd, vargs) => {
                    switch (vargs.ParamName)
                    {
                        case "exportFolder":
                            ValidateEmpty(vargs, "Export folder");
                            break;
                    }
                }
            });

            return ActionResult.Default;
        }

        /// <summary>
        /// Exports every web part on the page into a folder the user picks, with one file per part.
        /// Cancelling the folder dialog returns ActionResult.None.
        /// </summary>
        public ActionResult ExportAllWebParts(HierarchyNode node, ObjectWrapper wrapper, string method)
        {
            FolderBrowserDialog dlg = new FolderBrowserDialog();
            if (dlg.ShowDialog(UIContext.Current.MainForm) != DialogResult.OK)
                return ActionResult.None;

            SPLimitedWebPartManager manager = ((SPFile)wrapper.PrimaryObject).GetLimitedWebPartManager(PersonalizationScope.Shared);
            // Passes saveDlg false so that no per-part save dialog appears. Clashing titles get
            // numbered names through GetUniqueFileName.
            foreach (WebPart wp in manager.WebParts)
                ExportWebPart(UIContext.Current.MainForm, manager, wp, false, dlg.SelectedPath);
            // The manager and its web were opened here, so they are released here once every part
            // has been written.
            manager.Web.Dispose();
            manager.Dispose();

            return ActionResult.Default;
        }

        /// <summary>
        /// Exports the selected web part alone, asking for the target file with a save dialog.
        /// </summary>
        public ActionResult ExportWebPart(HierarchyNode node, ObjectWrapper wrapper, string method)
        {
            WPObjectWrapper wpWrapper = (WPObjectWrapper)wrapper;

            ExportWebPart(UIContext.Current.MainForm, wpWrapper.LimitedWPManager, wpWrapper.WebPart, true, null);

            return ActionResult.Default;
        }

        /// <summary>
        /// Writes the wrapped part's current in-memory property values back to the page through its
        /// limited manager.
        /// </summary>
        public ActionResult SaveWebPart(HierarchyNode node, ObjectWrapper wrapper, string method)
        {
            WPObjectWrapper wpWrapper = (WPObjectWrapper)wrapper;
            wpWrapper.LimitedWPManager.SaveChanges(wpWrapper.WebPart);

            return ActionResult.Default;
        }

        /// <summary>
        /// Routes through the static DeleteWebPart, so broken parts of type ErrorWebPart are also
        /// removable.
        /// </summary>
        public ActionResult DeleteWebPart(HierarchyNode node, ObjectWrapper wrapper, string method)
        {
            WPObjectWrapper wpWrapper = (WPObjectWrapper)wrapper;

            DeleteWebPart(wpWrapper.LimitedWPManager, wpWrapper.WebPart);
            
            return ActionResult.Default;
        }

        /// <summary>
        /// Row type for the delete dialog. ToString returns Title so list controls show it, and ID
        /// is the value member whose strings DeleteWPImpl matches.
        /// </summary>
        class WPData
        {
            public string Title { get; set; }
            public string ID { get; set; }
            public override string ToString()
            {
                return this.Title;
            }
        }

        /// <summary>
        /// Row type for the add dialog. An empty ListID marks a web part gallery entry whose Url is
        /// the definition file, while a set ListID marks a list view.
        /// </summary>
        class WPAddData
        {
            public string Title { get; set; }
            public string Url { get; set; }
            public Guid ListID { get; set; }
            public override string ToString()
            {
                return this.Title;
            }
        }

        /// <summary>
        /// Imports local .dwp/.webpart files into a zone of the selected page.
        /// WPHelper.ImportWPImpl splits the paths value on commas into individual files.
        /// </summary>
        public ActionResult ImportWebParts(HierarchyNode node, ObjectWrapper wrapper, string method)
        {
            FileObjectWrapper fileWrapper = (FileObjectWrapper)wrapper;

            if (CheckFileRequiresCheckOut((SPFile)fileWrapper.PrimaryObject))
            {
                return ActionResult.None;
            }

            WPHelper helper = new WPHelper(fileWrapper);
            UIMethodInvoker invoker = new UIMethodInvoker();
            invoker.UIExecute(new UIMethodInvokerSettings() 
            {
                DialogCaption = "Import web part(s)",
                Instance = helper,
                Method = typeof(WPHelper).GetMethod("ImportWPImpl"),
                EditorOptions = UIInvokeEditorOptions.All,
                ParamEditorSettingsMap = new Dictionary<string, UIEditorSettings>() 
                {
                    { "paths", new UIEditorSettings(typeof(MultiOpenFileNameEditor), 1, "", "Select .dwp and .webpart files") },
                    { "zoneID", new UIEditorSettings("", "Zone ID") },
                    { "zoneIndex", new UIEditorSettings(null, "Zone index (optional)") }
                },
                ValidationMethod = (snd, vargs) => 
                {
                    switch (vargs.ParamName)
                    {
                        case "zoneID": ValidateEmpty(vargs, "Zone ID"); break;
                        case "paths": ValidateEmpty(vargs, "Paths"); break;
                    }
                }
            });

            return ActionResult.Default;
        }

        /// <summary>
        /// Offers the web's visible lists and the site's gallery web parts, and adds the selected
        /// ones to a zone of the page.
        /// </summary>
        public ActionResult AddWebParts(HierarchyNode node, ObjectWrapper wrapper, string method)
        {
            FileObjectWrapper fileWrapper = (FileObjectWrapper)wrapper;

            if (CheckFileRequiresCheckOut((SPFile)fileWrapper.PrimaryObject))
            {
                return ActionResult.None;
            }

            // Hidden lists are left out, and titles carry a "[List] " prefix so they stand apart
            // from gallery parts. Url holds the list ID only for display; AddWPImpl uses ListID
            // instead.
            List<WPAddData> wpSource = fileWrapper.Web.Lists.Cast<SPList>().Where(l => l.Hidden == false).Select(l =>
                new WPAddData() { Title = "[List] " + l.Title, ListID = l.ID, Url = l.ID.ToString() }).OrderBy(wp => wp.Title).ToList();

            // Gallery entries are sorted among themselves and appended after the sorted lists, so
            // lists always come first.
            wpSource.AddRange(GetWPDefs(fileWrapper.Web));

            // No ValueMember is set, so SelectedValues hold whole WPAddData objects, which
            // AddWPImpl reads back with OfType<WPAddData>.
            var wpData = new MultiSelectData()
            {
                DisplayMember = "Title",
                DataSource = wpSource,
                SelectedValues = new WPAddData[] { }
            };

            WPHelper helper = new WPHelper(fileWrapper);
            UIMethodInvoker invoker = new UIMethodInvoker();
            invoker.UIExecute(new UIMethodInvokerSettings()
            {
                DialogCaption = "Add web part(s)",
                DialogSize = new Size(760, 460),
                DialogLabelWidth = 120,
                Instance = helper,
                Method = typeof(WPHelper).GetMethod("AddWPImpl"),
                EditorOptions = UIInvokeEditorOptions.All,
                ParamEditorSettingsMap = new Dictionary<string, UIEditorSettings>() 
                {
                    { "selectData", new UIEditorSettings(typeof(InplaceMultiSelectEditor), 12, wpData, "Select web parts") },
                    { "zoneID", new UIEditorSettings("", "Zone ID") },
                    { "zoneIndex", new UIEditorSettings(null, "Zone index (optional)") }
                },
                ValidationMethod = (snd, vargs) =>
                {
                    switch (vargs.ParamName)
                    {
                        case "zoneID": ValidateEmpty(vargs, "Zone ID"); break;
                    }
                }
            });

            return ActionResult.Default;
        }



        /// <summary>
        /// Deletes chosen web parts, or all of them, from the selected page.
        /// </summary>
        public ActionResult DeleteWebParts(HierarchyNode node, ObjectWrapper wrapper, string method)
        {
            FileObjectWrapper fileWrapper = (FileObjectWrapper)wrapper;
            if (CheckFileRequiresCheckOut((SPFile)fileWrapper.PrimaryObject))
            {
                return ActionResult.None;
            }

            SPLimitedWebPartManager manager 
                = ((SPFile)fileWrapper.PrimaryObject).GetLimitedWebPartManager(PersonalizationScope.Shared);

            // This helper is built from the manager because DeleteWPImpl works only through
            // _manager.
            WPHelper helper = new WPHelper(manager);
            MultiSelectData wpData = new MultiSelectData()
            {
                DisplayMember = "Title",
                ValueMember = "ID",
                DataSource = manager.WebParts.Cast<WebPart>()
                    .Select(wp => new WPData() { ID = wp.ID, Title = WPProvider.GetWPTitle(manager, wp) })
                    .ToArray(),
                SelectedValues = new string[] {}
            };

            UIMethodInvoker invoker = new UIMethodInvoker();
            invoker.UIExecute(new UIMethodInvokerSettings() 
            {
                DialogCaption = "Delete web part(s)",
                Instance = helper,
                Method = typeof(WPHelper).GetMethod("DeleteWPImpl"),
                EditorOptions = UIInvokeEditorOptions.All,
                ParamEditorSettingsMap = new Dictionary<string, UIEditorSettings>()
                {
                    { "selectData", new UIEditorSettings(typeof(InplaceSimpleMultiSelectEditor), 8, wpData, "Select web parts to delete") },
                    { "deleteAll", new UIEditorSettings(typeof(InplaceBoolEditor), value: false, label: "Delete all") }
                }
            });

            return ActionResult.Default;
        }

        /// <summary>
        /// Closing only changes the part in memory; SaveChanges is what persists its closed state
        /// to the page. OpenWebPart below follows the same two steps.
        /// </summary>
        public ActionResult CloseWebPart(HierarchyNode node, ObjectWrapper wrapper, string method)
        {
            WPObjectWrapper wpWrapper = (WPObjectWrapper)wrapper;
            wpWrapper.LimitedWPManager.CloseWebPart(wpWrapper.WebPart);
            wpWrapper.LimitedWPManager.SaveChanges(wpWrapper.WebPart);

            return ActionResult.Default;
        }

        public ActionResult OpenWebPart(HierarchyNode node, ObjectWrapper wrapper, string method)
        {
            WPObjectWrapper wpWrapper = (WPObjectWrapper)wrapper;
            wpWrapper.LimitedWPManager.OpenWebPart(wpWrapper.WebPart);
            wpWrapper.LimitedWPManager.SaveChanges(wpWrapper.WebPart);

            return ActionResult.Default;
        }

        /// <summary>
        /// Moves the selected part to another zone and/or position on its page.
        /// </summary>
        public ActionResult MoveWebPart(HierarchyNode node, ObjectWrapper wrapper, string method)
        {
            WPObjectWrapper wpWrapper = (WPObjectWrapper)wrapper;

            if (CheckFileRequiresCheckOut(wpWrapper.File))
            {
                return ActionResult.None;
            }
            
            WPHelper helper = new WPHelper(wpWrapper);
            UIMethodInvoker invoker = new UIMethodInvoker();
            invoker.UIExecute(new UIMethodInvokerSettings() 
            {
                DialogCaption = "Move web part",
                Instance = helper,
                Method = typeof(WPHelper).GetMethod("MoveWPImpl"),
                EditorOptions = UIInvokeEditorOptions.All,
                ParamEditorSettingsMap = new Dictionary<string, UIEditorSettings>() 
                {
                    { "zoneID", new UIEditorSettings(WPProvider.GetZoneID(wpWrapper.LimitedWPManager, wpWrapper.WebPart), "Zone ID") },
                    { "zoneIndex", new UIEditorSettings(wpWrapper.WebPart.ZoneIndex, "Zone index") }
                },
                ValidationMethod = (snd, vargs) => 
                {
                    switch (vargs.ParamName)
                    {
                        case "zoneID": ValidateEmpty(vargs, "Zone ID"); break;
                    }

                }
            });

            return ActionResult.Default;
        }

        /// <summary>
        /// Reads the site's web part gallery, which lives in the root web, and turns each item into
        /// an add-dialog row with an empty ListID.
        /// </summary>
        private List<WPAddData> GetWPDefs(SPWeb web)
        {
            SPQuery queryDefs = new SPQuery();
            // Only Title and FileRef are requested, which is all that the rows need.
            queryDefs.ViewFields = QueryHelper.FormatViewFields("Title", "FileRef");
            SPWeb rootWeb = web.IsRootWeb ? web : web.Site.RootWeb;
            // Trimming the slash keeps the path well formed. A root web at "/" yields
            // "/_catalogs/wp", and one at "/sites/a" yields "/sites/a/_catalogs/wp".
            var wpList = rootWeb.GetList(rootWeb.ServerRelativeUrl.TrimEnd(new char[] { '/' }) + "/_catalogs/wp");
            SPListItemCollection wpItems = wpList.GetItems(queryDefs);
            return wpItems.Cast<SPListItem>().Select(it => new WPAddData() { Title = it.Title, Url = it.Url }).OrderBy(wp => wp.Title).ToList();
        }



        #region Common methods
        /// <summary>
        /// Target object for the invoker dialogs. Each constructor sets exactly one field, and each
        /// method reads only one. The import, add and page-export methods need the file
        /// constructor, the folder export needs the folder one, MoveWPImpl needs the web-part
        /// wrapper, and DeleteWPImpl needs the manager. A helper built with the wrong constructor
        /// leaves that field null.
        /// </summary>
        private class WPHelper
        {
            SPFolder _folder;
            WPObjectWrapper _WPWrapper; 
            FileObjectWrapper _fileWrapper;
            SPLimitedWebPartManager _manager;

            public WPHelper(SPFolder folder) 
            {
                _folder = folder;
            }

            public WPHelper(WPObjectWrapper wrapper) 
            {
                _WPWrapper = wrapper;
            }

            public WPHelper(FileObjectWrapper wrapper) 
            {
                _fileWrapper = wrapper;
            }

            public WPHelper(SPLimitedWebPartManager manager) 
            {
                _manager = manager;
            }

            public void ImportWebPartsFromModule(string elementsPath, SingleSelectData fileUrl) 
            {
                // Ends the call quietly when either value is missing, even though the dialog
                // validation should already have rejected that case.
                if (string.IsNullOrEmpty(elementsPath) || fileUrl.SelectedValue == null || fileUrl.SelectedValue.ToString().Length == 0) 
                {
                    return;
                }

                ModuleFeatureHelper mh = new ModuleFeatureHelper();
                mh.ImportWPsFromModule((SPFile)_fileWrapper.PrimaryObject, elementsPath, fileUrl.SelectedValue.ToString());
            }
            public void ExportFolderModuleFeature(string exportFolder, Guid featureID, string featureTitle, 
                MultiSelectData selectData, bool exportAllFiles, bool exportElementsOnly, bool exportWebPartIDs) 
            {
                if (string.IsNullOrEmpty(exportFolder)) 
                {
                    return;
                }

                ModuleFeatureHelperSettings settings = new ModuleFeatureHelperSettings() 
                {
                    ExportFolder = exportFolder,
                    FeatureID = featureID,
                    FeatureTitle = featureTitle,
                    ElementsFileOnly = exportElementsOnly,
                    ExportWebPartIDs = exportWebPartIDs
                };

                ModuleFeatureHelper mh = new ModuleFeatureHelper();
                // All SelectedValues are file name strings, taken from the folder's file list
                // built in ExportFolderModuleFeature above.
                mh.ExportFeature(_folder, settings, exportAllFiles, selectData.SelectedValues.OfType<string>().ToArray());
            }

            public void ExportModuleFeature(string exportFolder, Guid featureID, string featureTitle, bool exportElementsOnly, bool exportWebPartIDs)
            {
                if (string.IsNullOrEmpty(exportFolder))
                {
                    return;
                }

                ModuleFeatureHelperSettings settings = new ModuleFeatureHelperSettings()
                {
                    ExportFolder = exportFolder,
                    FeatureID = featureID,
                    FeatureTitle = featureTitle,
                    ElementsFileOnly = exportElementsOnly,
                    ExportWebPartIDs = exportWebPartIDs
                };

                ModuleFeatureHelper mh = new ModuleFeatureHelper();
                mh.ExportFeature((SPFile)_fileWrapper.PrimaryObject, settings);
            }

            /// <summary>
            /// Unlike AddWPImpl and ImportWPImpl, this takes a plain int, so the dialog always
            /// supplies an explicit position.
            /// </summary>
            public void MoveWPImpl(string zoneID, int zoneIndex)
            {
                if (string.IsNullOrEmpty(zoneID)) 
                {
                    return;
                }

                _WPWrapper.LimitedWPManager.MoveWebPart(_WPWrapper.WebPart, zoneID, zoneIndex);
                _WPWrapper.LimitedWPManager.SaveChanges(_WPWrapper.WebPart);
            }

            public void DeleteWPImpl(MultiSelectData selectData, bool deleteAll)
            {
                // A null selection ends the call before deleteAll is looked at.
                if (selectData.SelectedValues == null) {
                    return;
                }
                // Selected values are web part IDs. The set makes each Contains check a hash
                // lookup.
                var IDs = new HashSet<string>(selectData.SelectedValues.OfType<string>().Distinct());

                // ToArray fixes the list before any deletion, so removing parts does not alter the
                // collection being enumerated.
                var wpToDelete = _manager.WebParts.Cast<WebPart>()
                    .Where(wp => deleteAll || IDs.Contains(wp.ID)).ToArray();
                foreach (WebPart wp in wpToDelete)
                    DeleteWebPart(_manager, wp);
            }

            public void AddWPImpl(MultiSelectData selectData, string zoneID, int? zoneIndex)
            {
                if (selectData == null || selectData.SelectedValues == null || string.IsNullOrEmpty(zoneID)) 
                {
                    return;
                }

                SPLimitedWebPartManager manager = ((SPFile)_fileWrapper.PrimaryObject).GetLimitedWebPartManager(PersonalizationScope.Shared);
                // The start position is worked out once. Every added part then moves it forward.
                int index = GetZoneIndex(manager, zoneID, zoneIndex);

                // Gallery definition files live in the root web, so their URLs are resolved there
                // and not in the page's own web.
                SPWeb rootWeb = _fileWrapper.Web.IsRootWeb ? _fileWrapper.Web : _fileWrapper.Web.Site.RootWeb;

                foreach (WPAddData wp in selectData.SelectedValues.OfType<WPAddData>())
                {
                    // An empty GUID marks a gallery entry; any other value is a list to show with
                    // a list view part.
                    if (wp.ListID.Equals(new System.Guid()))
                    {
                        using (Stream stream = rootWeb.GetFile(wp.Url).OpenBinaryStream())
                        using (StreamReader sr = new StreamReader(stream))
                        using (XmlTextReader tr = new XmlTextReader(sr))
                        {
                            // Clearing the resolver stops the reader from fetching external DTDs
                            // or entities while it parses the definition.
                            tr.XmlResolver = null;
                            string errorMessage;
                            WebPart importedWebPart = manager.ImportWebPart(tr, out errorMessage);

                            manager.AddWebPart(importedWebPart, zoneID, index);

                            // The next part goes right after this one. Starting at index 3, the
                            // first part lands at 3 and the next at 4, or after wherever the
                            // manager actually placed the first one.
                            index = importedWebPart.ZoneIndex + 1;
                        }
                    }
                    else 
                    {
                        SPList wpList = _fileWrapper.Web.Lists[wp.ListID]; 
                        XsltListViewWebPart wpPart = new XsltListViewWebPart();
                        // The "B" format gives the braced GUID form, upper-cased here for
                        // ListName.
                        wpPart.ListName = wp.ListID.ToString("B").ToUpper();
                        // Base view ID 0 selects the list's uncustomized default view, whose
                        // schema becomes the part's view definition.
                        wpPart.XmlDefinition = wpList.GetUncustomizedViewByBaseViewId(0).HtmlSchemaXml;

                        manager.AddWebPart(wpPart, zoneID, index);

                        index = wpPart.ZoneIndex + 1;
                    }
                }
            }

            public void ImportWPImpl(string paths, string zoneID, int? zoneIndex)
            {
                if (string.IsNullOrEmpty(zoneID) || string.IsNullOrEmpty(paths)) 
                {
                    return;
                }

                SPLimitedWebPartManager manager = ((SPFile)_fileWrapper.PrimaryObject).GetLimitedWebPartManager(PersonalizationScope.Shared);
                int index = GetZoneIndex(manager, zoneID, zoneIndex);

                // Each comma-separated path is opened from the local file system and added in
                // order, with the index advanced after each part as in AddWPImpl.
                foreach (string path in paths.Split(new char[] { ',' })) 
                {
                    using (StreamReader sr = File.OpenText(path))
                    using (XmlTextReader tr = new XmlTextReader(sr))
                    {
                        tr.XmlResolver = null;
                        string errorMessage;
                        WebPart importedWebPart = manager.ImportWebPart(tr, out errorMessage);
                        manager.AddWebPart(importedWebPart, zoneID, index);

                        index = importedWebPart.ZoneIndex + 1;
                    }
                }
                // This method opened the manager, so it releases both the manager and its web
                // after the last import.
                manager.Web.Dispose();
                manager.Dispose();
            }

            /// <summary>
            /// An explicit index is returned as given. Without one, the new part goes after the
            /// highest ZoneIndex in that zone: parts at 2 and 5 give 6, and an empty zone gives 1.
            /// </summary>
            private int GetZoneIndex(SPLimitedWebPartManager mngr, string zoneID, int? zoneIndex) 
            {
                if (zoneIndex.HasValue == false)
                {
                    var webParts = mngr.WebParts.Cast<WebPart>().Where(
                        wp => GetWebPartZone(mngr, wp) == zoneID).ToArray();

                    zoneIndex = webParts.Length == 0 ? 1 : webParts.Max(wp => wp.ZoneIndex) + 1;
                }

                return zoneIndex.Value;
            }
        }        

        /// <summary>
        /// Rejects a null value or one whose text is empty. For "Zone ID" the message reads "Zone
        /// ID argument cannot be empty."
        /// </summary>
        private void ValidateEmpty(EditorValidateEventArgs vargs, string paramName) 
        {
            if (vargs.ParamValue == null || vargs.ParamValue.ToString().Length == 0)
            {
                vargs.Cancel = true;
                vargs.ErrorMessage = string.Format("{0} argument cannot be empty.", paramName);
            }
        }

        private void ValidateEmptySelectData(EditorValidateEventArgs vargs, string paramName) 
        {
            // Casts to SingleSelectData, so it suits only single-select editors. A list whose
            // SelectedValue is null counts as empty.
            if (vargs.ParamValue == null || ((SingleSelectData)vargs.ParamValue).SelectedValue == null)
            {
                vargs.Cancel = true;
                vargs.ErrorMessage = string.Format("{0} argument cannot be empty.", paramName);
            }
        }

        /// <summary>
        /// Returns true only when the file needs check out and the user answers No. Callers then
        /// return ActionResult.None without changing anything.
        /// </summary>
        private bool CheckFileRequiresCheckOut(SPFile file)
        {
            if (FileHelper.FileNeedsCheckout(file))
            {
                if (MessageBox.Show(UIContext.Current.MainForm, "This file may require check out. Do you want to continue?","Warning!", MessageBoxButtons.YesNo) == DialogResult.No)
                {
                    return true;
                }
            }

            return false;
        }

        private static string ExportWP(SPLimitedWebPartManager manager, WebPart part)
        {
            StringBuilder wpdefinition = new StringBuilder();
            // The writer fills the StringBuilder, which is read while the StringWriter is still
            // open.
            using (StringWriter sw = new StringWriter(wpdefinition))
            {
                XmlTextWriter writer = new XmlTextWriter(sw);
                writer.Formatting = Formatting.Indented;
                manager.ExportWebPart(part, writer);

                return wpdefinition.ToString();
            }
        }
        
        private static void ExportWebPart(IWin32Window wnd, SPLimitedWebPartManager manager, WebPart part, bool saveDlg, string folder)
        {
            // Sets the part's export mode to All before exporting. This changes the live part
            // object and not a copy of it.
            part.ExportMode = WebPartExportMode.All;

            string wpDefinition = ExportWP(manager, part);

            // An empty title falls back to "noname". The extension follows the exported XML: text
            // that contains the v3 web part schema namespace gets .webpart, and anything else gets
            // .dwp.
            string fileName = part.Title;
            if (string.IsNullOrEmpty(fileName))
                fileName = "noname";
            if (wpDefinition.IndexOf("http://schemas.microsoft.com/webpart/v3", StringComparison.OrdinalIgnoreCase) > 0)
                fileName += ".webpart";
            else
                fileName += ".dwp";

            // With a save dialog, cancelling writes nothing. With a folder, the name is made
            // unique. With neither, the bare file name is resolved against the process's current
            // directory.
            if (saveDlg)
            {
                SaveFileDialog dlg = new SaveFileDialog();
                dlg.FileName = fileName;
                if (dlg.ShowDialog(wnd) != DialogResult.OK)
                    return;
                fileName = dlg.FileName;
            }
            else if (!string.IsNullOrEmpty(folder))
            {
                fileName = Path.Combine(folder, fileName);
                fileName = GetUniqueFileName(fileName);
            }

            File.WriteAllText(fileName, wpDefinition);
        }

        /// <summary>
        /// Tries "name.ext", then "name[1].ext", "name[2].ext" and so on, returning the first path
        /// that does not exist. After 9999 numbered attempts it returns the original path, which
        /// File.WriteAllText then overwrites.
        /// </summary>
        private static string GetUniqueFileName(string path)
        {
            string dir = Path.GetDirectoryName(path);
            string nameWithoutExt = Path.GetFileNameWithoutExtension(path);
            string ext = Path.GetExtension(path);

            string fname = nameWithoutExt;
            for (int i = 1; i < 10000; i++)
            {
                string fullPath = Path.Combine(dir, fname + ext);
                if (!File.Exists(fullPath))
                    return fullPath;

                fname = nameWithoutExt + "[" + i + "]";
            }

            return path;
        }


        /// <summary>
        /// SharePoint's own WebPart type carries its ZoneID directly. Other ASP.NET web parts must
        /// ask the manager for their zone.
        /// </summary>
        private static string GetWebPartZone(SPLimitedWebPartManager mngr, WebPart wp)
        {
            if ((wp is Microsoft.SharePoint.WebPartPages.WebPart) == false)
                return mngr.GetZoneID(wp);

            return ((Microsoft.SharePoint.WebPartPages.WebPart)wp).ZoneID;
        }

        private static void DeleteWebPart(SPLimitedWebPartManager manager, WebPart webPart) 
        {
            // A part whose runtime type name is ErrorWebPart is removed by calling the non-public
            // DeleteWebPartInternal on the manager's inner SPWebPartManager, found through
            // reflection. Every other part goes through the public DeleteWebPart.
            if (webPart.GetType().Name == "ErrorWebPart")
            {
                PropertyInfo webPartManagerProp = typeof(SPLimitedWebPartManager).GetProperty("WebPartManager", BindingFlags.NonPublic | BindingFlags.Instance);
                MethodInfo delMethod = typeof(SPWebPartManager).GetMethod("DeleteWebPartInternal", BindingFlags.NonPublic | BindingFlags.Instance);

                object webPartManager = webPartManagerProp.GetValue(manager, new object[] { });
                delMethod.Invoke(webPartManager, new object[] { webPart });
            }
            else 
            {
                manager.DeleteWebPart(webPart);
            }
        }
        #endregion
    }
}
