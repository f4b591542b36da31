using System;

namespace RentaDex.SharePoint.WPEditor.Helpers
{
    /// <summary>
    /// Options for one export run; read by ModuleFeatureHelper for both the file and folder
    /// exports.
    /// </summary>
    public partial class ModuleFeatureHelperSettings
    {
        // The settings themselves are declared in ModuleFeatureHelperSettings.cs.
        public ModuleFeatureHelperSettings()
        { 
        }
    }
}
