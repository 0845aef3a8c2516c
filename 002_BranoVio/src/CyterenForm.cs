using System.Collections.Generic;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using BranoVio.ViewModels;

namespace BranoVio
{
    /// <summary>
    /// The explorer's bottom pane. It makes the add-in's MainControlViewModel once, shows it in
    /// MainControl and opens a CallPopup for each incoming call the view model asks for.
    /// </summary>
    public class CyterenForm : AddinExpress.OL.ADXOlForm
    {
        private readonly Dictionary<string, CallPopup> _popups = new Dictionary<string, CallPopup>();

        public CyterenForm()
        {
            var addin = AddinModule.CurrentInstance;
            if (addin.MainControlViewModel == null)
            {
                addin.MainControlViewModel = new MainControlViewModel();
            }
            var viewModel = addin.MainControlViewModel;
            viewModel.PopupRequested += ShowPopup;
            viewModel.PopupClosed += ClosePopup;
            Controls.Add(new ElementHost { Dock = DockStyle.Fill, Child = new MainControl { DataContext = viewModel } });
        }

        private void ShowPopup(string callId, string number, string name)
        {
            var popup = new CallPopup { DataContext = new { Number = number, Name = name } };
            _popups[callId] = popup;
            popup.Show();
        }

        private void ClosePopup(string callId)
        {
            CallPopup popup;
            if (_popups.TryGetValue(callId, out popup))
            {
                _popups.Remove(callId);
                popup.Close();
            }
        }
    }
}
