/*
 * Carries one map entry with its web, page list, envelopes and page helper to OnPageTransform
 * handlers; a handler sets the inherited Cancel to stop that page being transformed.
 */
using System.ComponentModel;
using System.Collections.Generic;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Publishing;
using solreDor.Instructions.BO;
using solreDor.Instructions.SPServer.Helpers;

namespace solreDor.Instructions.SPServer
{
    public class PageTransformationArguments : CancelEventArgs
    {
        public KeyValuePair<DownloadDocument, SPDestination> MapEntry;

        public SPWeb Web =null;

        public SPList ParentList = null;
        public List<DocEnvelope> Envelopes = null;

        public PageHelper PageHelper = null;
    }
}
