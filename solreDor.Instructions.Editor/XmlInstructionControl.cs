using System.Drawing;
using System.Windows.Forms;

namespace solreDor.Instructions.UI
{
    /// <summary>
    /// The editor's XML control: the instruction's XML as text, which the user may edit and the
    /// instruction's control replaces.
    /// </summary>
    public class XmlInstructionControl : TextBox
    {
        public XmlInstructionControl()
        {
            Multiline = true;
            ScrollBars = ScrollBars.Both;
            WordWrap = false;
            Font = new Font(FontFamily.GenericMonospace, 9F);
        }

        public void SetInstructionContent(string xml)
        {
            Text = xml;
        }
    }
}
