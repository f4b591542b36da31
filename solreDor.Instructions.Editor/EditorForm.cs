using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using solreDor.Instructions.GUI;

namespace solreDor.Instructions.Editor
{
    /// <summary>
    /// One tab for each instruction and control registered for it (GUIAttrib): the control, made by
    /// its driver, beside the XML control with the instruction XML it produces, and under that the
    /// last error the control reported.
    /// </summary>
    public class EditorForm : Form
    {
        public readonly List<InstructionControlDriver> Drivers = new List<InstructionControlDriver>();

        public EditorForm()
        {
            Text = "solreDor instruction editor";
            ClientSize = new Size(1400, 650);
            var tabs = new TabControl { Dock = DockStyle.Fill };
            foreach (var type in AbstractInstruction.AvailableGUIs.Keys.Where(t => !t.IsAbstract).OrderBy(t => t.Name))
            {
                var instruction = (AbstractInstruction)Activator.CreateInstance(type);
                foreach (var guiType in instruction.GetGuis().Distinct())
                {
                    var driver = new InstructionControlDriver(guiType, instruction);
                    // A control edits the instruction that its TypeOfInstruction names.
                    if (driver.Gui.TypeOfInstruction() != type)
                    {
                        driver.Gui.Dispose();
                        continue;
                    }
                    Drivers.Add(driver);
                    var split = new SplitContainer { Dock = DockStyle.Fill, Size = ClientSize, FixedPanel = FixedPanel.Panel1, SplitterDistance = 750 };
                    var control = (Control)driver.Gui;
                    control.Dock = DockStyle.Fill;
                    split.Panel1.Controls.Add(control);
                    var error = new Label { Dock = DockStyle.Bottom, ForeColor = Color.DarkRed };
                    driver.OnError += e => error.Text = e.Message;
                    driver.XmlControl.Dock = DockStyle.Fill;
                    split.Panel2.Controls.Add(driver.XmlControl);
                    split.Panel2.Controls.Add(error);
                    var page = new TabPage(type.Name + " - " + guiType.Name);
                    page.Controls.Add(split);
                    tabs.TabPages.Add(page);
                }
            }
            Controls.Add(tabs);
        }
    }
}
