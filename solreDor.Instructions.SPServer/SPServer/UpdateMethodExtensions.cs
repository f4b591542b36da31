using solreDor.Instructions.SPServer.Utilities;

namespace solreDor.Instructions.SPServer
{
    public static class UpdateMethodExtensions
    {
        /// <summary>
        /// The update method set, else the default one.
        /// </summary>
        public static UpdateMethodEnum ToUpdateMethod(this EnumProp<UpdateMethodEnum> method)
        {
            return method == null ? Parameters.DefaultUpdateMethod : method.Value;
        }
    }
}
