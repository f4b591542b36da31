// Stands in for the RentaDex host (RentaDex.Core.DesignControls): the values of the host's select
// editors and the editor types the plug-ins name for UIMethodInvoker's dialog.
using System.Collections;
using System.Windows.Forms.Design;

namespace RentaDex.Core.DesignControls
{
    /// <summary>A single choice out of DataSource; the dialog shows it as a drop-down list.</summary>
    public class SingleSelectData
    {
        public IEnumerable DataSource { get; set; }
        public object SelectedValue { get; set; }
    }

    /// <summary>Choices out of DataSource, shown by DisplayMember; SelectedValues holds the items, or their ValueMember.</summary>
    public class MultiSelectData
    {
        public IEnumerable DataSource { get; set; }
        public IEnumerable SelectedValues { get; set; }
        public string DisplayMember { get; set; }
        public string ValueMember { get; set; }
    }

    public class InplaceBoolEditor { }

    public class InplaceSingleSelectEditor { }

    public class InplaceMultiSelectEditor { }

    public class InplaceSimpleMultiSelectEditor { }

    /// <summary>The file name editor choosing several files: UIMethodInvoker's dialog gives their paths joined by ','.</summary>
    public class MultiOpenFileNameEditor : FileNameEditor { }
}
