/*
 * Meets the action provider contract with an empty initializer and default results, and adds
 * UpdateView, which saves changes made to a wrapped SharePoint view.
 */
using RentaDex.Core.ActionProvider;
using RentaDex.Core.Forms;
using RentaDex.Core.HierarchyProvider;
using Microsoft.SharePoint;

namespace RentaDex.SharePoint.WPEditor.Providers
{
    public class ViewActionProvider : IActionProvider
    {
        #region IActionProvider Members

        public void Initialize(UIContext uiContext)
        {

        }

        public ActionResult Dispatch(HierarchyNode node, ObjectWrapper wrapper, string method)
        {
            return ActionResult.Default;
        }

        public UIActionOptions GetUIOptions(HierarchyNode node, ObjectWrapper wrapper, string method)
        {
            return UIActionOptions.Default;
        }

        #endregion

        #region IActionProvider Members

        public ActionResult UpdateView(HierarchyNode node, ObjectWrapper wrapper, string method)
        {
            // The wrapper's primary object must be an SPView, or the cast throws. Update then
            // saves the view's pending changes before the default result is returned.
            SPView view = (SPView)wrapper.PrimaryObject;

            view.Update();

            return ActionResult.Default;
        }
        #endregion
    }
}
