/*
 * Abstract base that makes SharePoint instructions supply their own Run.
 */
namespace solreDor.Instructions.SP
{
    public abstract class SPInstruction : AbstractInstruction
    {
        public abstract override void Run();

        protected SPInstruction()
        {
        }
    }
}
