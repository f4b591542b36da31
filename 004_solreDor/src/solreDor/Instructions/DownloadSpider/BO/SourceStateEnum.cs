namespace solreDor.Instructions.DownloadSpider.BO
{
	public enum SourceStateEnum
	{
		/// <summary>
		/// The values are explicit; if stored, keep the numbers stable. Empty is the default.
		/// </summary>
		Empty =0,
		Downloaded =1,
		Online =2,
		Error =3,
		Redirected=4,
        Inline = 5,
        /// <summary>
        /// The download spider's names: the source was saved (Downloaded) or could not be fetched (Error).
        /// </summary>
        Good = Downloaded,
        Broken = Error,
	}
}
