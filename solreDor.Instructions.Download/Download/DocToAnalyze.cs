/*
 * Pairs a downloaded document with its text content, which starts empty.
 */
using solreDor.Instructions.BO;

namespace solreDor.Instructions.Download
{
	public class DocToAnalyze
	{
		public DownloadDocument Doc;
		public string Content = string.Empty;
	}
}
