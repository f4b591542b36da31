namespace solreDor.Instructions.SPServer.Helpers
{
    public static class SPAttributes
    {
        /// <summary>
        /// CAML: the pages whose URL leaf name value (the old address of a migrated page) holds {0}.
        /// </summary>
        public const string URL_LEAF_NAME_LIKE = "<Where><Contains><FieldRef Name='URL_x0020_Leaf_x0020_Name_x0020_Value'/><Value Type='Text'>{0}</Value></Contains></Where>";
    }
}
