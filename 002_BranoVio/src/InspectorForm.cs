using System;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using Microsoft.Office.Interop.Outlook;

namespace BranoVio
{
    /// <summary>
    /// The mail and contact inspectors' pane: a call button for every phone number of the item.
    /// </summary>
    public class InspectorForm : AddinExpress.OL.ADXOlForm
    {
        public InspectorForm()
        {
            Load += InspectorForm_Load;
        }

        private void InspectorForm_Load(object sender, EventArgs e)
        {
            var item = ((Inspector)InspectorObj).CurrentItem;
            var numbers = CyterenForm.GetMainControlViewModel().GetPhoneNumbers(item);
            Controls.Add(new ElementHost { Dock = DockStyle.Fill, Child = new MailInspectorControl { DataContext = numbers } });
        }
    }
}
