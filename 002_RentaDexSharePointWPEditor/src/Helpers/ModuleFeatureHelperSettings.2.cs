using System;

namespace RentaDex.SharePoint.WPEditor.Helpers
{
    /// <summary>
    /// Options for one export run; read by ModuleFeatureHelper for both the file and folder
    /// exports.
    /// </summary>
    public class ModuleFeatureHelperSettings
    {
        public Guid FeatureID { get; set; }
        public string FeatureTitle { get; set; }
        public bool ExportWebPartIDs { get; set; }
        public string ExportFolder { get; set; }
        public bool ElementsFileOnly { get; set; }

        public ModuleFeatureHelperSettings()
        { 
        }
    }
}
