namespace BranoVio
{
    /// <summary>The explorer pane: dial box, call log and settings button.</summary>
    public partial class MainControl
    {
        public MainControl()
        {
            InitializeComponent();
        }
    }
}
