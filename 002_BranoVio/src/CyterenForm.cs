using System.Collections.Generic;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using BranoVio.ViewModels;

namespace BranoVio
{
    /// <summary>
    /// The explorer's bottom pane: it shows the add-in's MainControlViewModel in MainControl.
    /// </summary>
    public class CyterenForm : AddinExpress.OL.ADXOlForm
    {
        private static readonly Dictionary<string, CallPopup> _popups = new Dictionary<string, CallPopup>();

        public CyterenForm()
        {
            Controls.Add(new ElementHost { Dock = DockStyle.Fill, Child = new MainControl { DataContext = GetMainControlViewModel() } });
        }

        /// <summary>
        /// The add-in's one MainControlViewModel, made by the first explorer pane or inspector on
        /// Outlook's UI thread. A CallPopup opens once for each incoming call it asks for, however
        /// many Outlook windows are open.
        /// </summary>
        public static MainControlViewModel GetMainControlViewModel()
        {
            var addin = AddinModule.CurrentInstance;
            if (addin.MainControlViewModel == null)
            {
                addin.MainControlViewModel = new MainControlViewModel();
                addin.MainControlViewModel.PopupRequested += ShowPopup;
                addin.MainControlViewModel.PopupClosed += ClosePopup;
            }
            return addin.MainControlViewModel;
        }

        private static void ShowPopup(string callId, string number, string name)
        {
            var popup = new CallPopup { DataContext = new { Number = number, Name = name } };
            _popups[callId] = popup;
            popup.Show();
        }

        private static void ClosePopup(string callId)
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
