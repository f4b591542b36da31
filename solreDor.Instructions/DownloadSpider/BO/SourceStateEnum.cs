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
        /// <summary>
        /// The migration's names: a source not looked at yet (Empty), found downloaded in the local
        /// store (Downloaded), unreadable (Error), and the states only the migration gives.
        /// </summary>
        NotCalculated = Empty,
        FoundInCenterLib = Downloaded,
        FoundUnreadable = Error,
        NotFoundInCenterLib = 6,
        FoundLocallyAfterCenterLib = 7,
        NonExistent = 8,
	}
}
