// Stands in for the RentaDex host (RentaDex.Core.ActionProvider): the actions on a node. The host
// runs an action by calling the provider's public method of that name (else Dispatch) and
// refreshes the node unless the result is None.
using RentaDex.Core.Forms;
using RentaDex.Core.HierarchyProvider;

namespace RentaDex.Core.ActionProvider
{
    public interface IActionProvider
    {
        void Initialize(UIContext uiContext);
        ActionResult Dispatch(HierarchyNode node, ObjectWrapper wrapper, string method);
        UIActionOptions GetUIOptions(HierarchyNode node, ObjectWrapper wrapper, string method);
    }

    /// <summary>Default: done, the node may have changed; None: nothing changed.</summary>
    public enum ActionResult
    {
        Default,
        None
    }

    public class UIActionOptions
    {
        public bool Visible { get; set; } = true;

        public static UIActionOptions Default => new UIActionOptions();
    }
}
