namespace solreDor.Instructions.SPServer.Instructions
{
    /// <summary>
    /// The instructions' messages by key ("Helpers/PageHelper/..."). No translations are shipped, so
    /// a message is its key.
    /// </summary>
    public class BaseInstructionLanguage
    {
        public static readonly BaseInstructionLanguage Instance = new BaseInstructionLanguage();

        public string this[string key]
        {
            get { return key; }
        }
    }
}
