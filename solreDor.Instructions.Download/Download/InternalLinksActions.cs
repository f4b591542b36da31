    using System.Windows.Forms;

    namespace solreDor.Instructions.Download
    {
    ///E/ <summary>
    ///E/ Defines the behavior of the links to internal pages.
    ///E/ </summary>
    ///S/ <summary>
    ///S/ 定义对内部页面的链接行为。
    ///S/ </summary>
    public enum InternalLinksActions
    {
        ///E/ <summary>
        ///E/ Internal links will be listed.
        ///E/ </summary>
        ///S/ <summary>
        ///S/ 内部链接将被列出。
        ///S/ </summary>
        ListAll,
        ///E/ <summary>
        ///E/ Internal links will be listed only for some files.
        ///E/ </summary>
        ///S/ <summary>
        ///S/ 仅对部分文件列出内部链接。
        ///S/ </summary>
        ListFiltered, 
        ///E/ <summary>
        ///E/ Internal links will not be listed.
        ///E/ </summary>
        ///S/ <summary>
        ///S/ 内部链接将不被列出。
        ///S/ </summary>
        DontList,
        ///E/ <summary>
        ///E/ The names DownloadSiteInstruction uses: None is DontList, SameDomain is ListAll,
        ///E/ SubDirectory is ListFiltered.
        ///E/ </summary>
        None = DontList,
        SameDomain = ListAll,
        SubDirectory = ListFiltered
    }
}
