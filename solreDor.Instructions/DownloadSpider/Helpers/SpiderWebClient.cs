/*
 * A WebClient that keeps the final address of its latest response, so callers can see where a
 * download ended after any redirect.
 */
using System;
using System.Net;

namespace solreDor.Instructions.DownloadSpider.Helpers {
    public class SpiderWebClient: WebClient {

        private Uri _responseUri;
        public Uri ResponseUri {
            get { return _responseUri; }
        }

        protected override WebResponse GetWebResponse(WebRequest request) {
            try {
                var res = base.GetWebResponse(request);
                // Overwritten on every response; read it after the download call returns.
                _responseUri = res.ResponseUri;
                return res;
            } catch (Exception) {
                throw;
            }
        }

    }
}
