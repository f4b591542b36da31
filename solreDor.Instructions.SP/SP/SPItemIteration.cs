/*
 * Walks SharePoint list items page by page and hands each one to a callback supplied by the
 * caller. Run opens the web at SharePointUrl, and a list selector picks list IDs, by default every
 * non-hidden generic list. Each list is paged with an SPQuery whose ListItemCollectionPosition
 * advances until SharePoint returns no further page. ProcessItem receives every item together with
 * its list, and a failure on one item is logged while the walk goes on. StopProcess ends the item
 * loop, the paging loop and the list loop at their next checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Microsoft.SharePoint;
using solreDor.Instructions.DTO;

namespace solreDor.Instructions.SP
{
    public class SPItemIteration : AbstractInstruction
    {
        private Action<SPListItem, SPList> _processItem;
        private Func<SPWeb, List<Guid>> _selector;
        /// <summary>
        /// Run opens the site from this URL, so it has to be set before Run is called.
        /// </summary>
        public string SharePointUrl = string.Empty;

        public SPItemIteration()
        {
        }

        /// <summary>
        ///     Returns a set of SPItemIteration samples.
        /// </summary>
        public override List<AbstractInstruction> GetSamples()
        {
            var sample = new OnTheFlyInstruction
            {
                Tags = new[] {"1"},
                InstanceId = "SPItemIteration1"
            };

            sample.CodeExecuted = "foreach (var i in LimitRecurseStrategy.iterateItems(this))";

            return new List<AbstractInstruction>
            {
                sample
            };
        }

        public void IterateAllItems(SPList list)
        {
            IterateAllItems(list, null);
        }

        public void IterateAllItems(SPList list, SPQuery query)
        {
            LogManager.LogApi(this, "Iterating through list '{0}' that belongs to web '{1}', id '{2}'", list.Title,
                list.ParentWeb.Url, list.ID);
            // With no query, a default one is built that fetches only the Title field, five rows
            // per page.
            if (query == null)
            {
                LogManager.LogMessage(this, "The query is null so we are creating our own one.");
                query = new SPQuery();
                query.ViewFields = "<FieldRef Name='Title' />";
                query.RowLimit = 5;
            }
            // A RowLimit of zero is forced to five so each GetItems call returns a bounded page;
            // the caller's query object is modified in place.
            if (query.RowLimit == 0)
            {
                LogManager.LogWarning(this, "Limit were desabled so we are re-enabling...");
                query.RowLimit = 5;
            }

            do
            {
                // Each pass fetches one page: with 12 items and a row limit of 5, pages of 5, 5
                // and 2 items come back, and after the third page the collection position is null,
                // which ends the loop.
                var oListItems = list.GetItems(query);

                foreach (var item in oListItems)
                {
                    if (StopProcess)
                    {
                        // Breaking here skips the rest of the page, and the while condition then
                        // sees StopProcess as well and stops paging.
                        break;
                    }

                    // Errors are caught per item, so a callback failing on one item does not abort
                    // the rest of the list.
                    try
                    {
                        var oListItem = item as SPListItem;
                        if (ProcessItem != null)
                        {
                            ProcessItem(oListItem, list);
                        }
                    }
                    catch (Exception exception)
                    {
                        LogManager.LogError(this, exception);
                    }
                }

                // Copying the position onto the same query moves the next GetItems call to the
                // following page, and a fully read list leaves it null, so a query reused for the
                // next list starts at its first page.
                query.ListItemCollectionPosition = oListItems.ListItemCollectionPosition;
            } while (query.ListItemCollectionPosition != null && !StopProcess);
        }

        public void IterateAllItems(List<Guid> listsIds, SPWeb web)
        {
            IterateAllItems(listsIds, web, null);
        }

        [XmlIgnore]
        public Action<SPListItem, SPList> ProcessItem
        {
            get => _processItem;
            set => _processItem = value;
        }

        [XmlIgnore]
        public Func<SPWeb, List<Guid>> ListSelector
        {
            // The default selector is assigned on the first read and then cached, and setting null
            // brings the default back on the next read.
            get => _selector ?? (_selector = DefaultListSelector);
            set => _selector = value;
        }

        public void IterateAllItems(List<Guid> listsIds, SPWeb web, SPQuery query)
        {
            foreach (Guid guid in listsIds)
            {
                // StopProcess is checked before each list, so a stop raised during one list keeps
                // any later list from being opened.
                if (StopProcess)
                {
                    break;
                }

                var list = web.Lists[guid];
                // The same query object, or null, is passed for every list, and with null each
                // list gets its own fresh default query.
                IterateAllItems(list, query);
            }
        }

        public void IterateAllItems(Func<SPWeb, List<Guid>> selector, SPWeb web, SPQuery query)
        {
            var listsIds = selector(web);
            IterateAllItems(listsIds, web, query);
        }

        public void Run(Func<SPWeb, List<Guid>> selector, SPWeb web)
        {
            // A null selector falls back to ListSelector, which in turn defaults to
            // DefaultListSelector.
            if(selector == null)
            {
                selector = ListSelector;
            }

            // Passing null as the query gives each list the default Title-only query with five
            // rows per page.
            IterateAllItems(selector, web, null);
        }

        public virtual List<Guid> DefaultListSelector(SPWeb web)
        {
            // Only lists whose base type is GenericList and that are not hidden are kept, so
            // document libraries and other base types are skipped.
            return web.Lists.OfType<SPList>().Where(a => a.BaseType == SPBaseType.GenericList && !a.Hidden).Select(k => k.ID)
                    .ToList();
        }

        public override void Run()
        {
            // Site and web are both disposed by the using blocks once iteration ends, including
            // when an exception escapes.
            using (var spSite = new SPSite(SharePointUrl))
            {
                using (var spWeb = spSite.OpenWeb())
                {
                    Run(ListSelector, spWeb);
                }
            }
        }
    }
}
