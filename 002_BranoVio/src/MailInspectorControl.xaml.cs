/*
 * Forces software rendering for this WPF control's window once loaded.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace BranoVio
{
    public partial class MailInspectorControl
    {
        public MailInspectorControl()
        {
            InitializeComponent();
            Loaded += UserControl_Loaded;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Set on Loaded because the HwndSource exists only once the control sits in a window,
            // and it affects that whole window.
            var source = PresentationSource.FromVisual(this) as HwndSource;
            source.CompositionTarget.RenderMode = RenderMode.SoftwareOnly;
        }
    }
}
