using System.Data.SqlClient;

namespace solreDor.Instructions.Helpers
{
    /// <summary>
    /// Signature for the delegate that prepares a web client before a url is requested.
    /// </summary>
    /// <param name="client"></param>
    /// <param name="url"></param>
    public delegate void PrepareClientHandler(System.Net.WebClient client, string url);

 
}
