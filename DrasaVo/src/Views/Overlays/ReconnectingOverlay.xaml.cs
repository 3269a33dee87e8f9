using DrasaVo.Controls.Messages;

namespace DrasaVo.Views.Overlays
{
    /// <summary>
    /// Interaction logic for ReconnectingOverlay.xaml
    /// </summary>
    public partial class ReconnectingOverlay : ProgressControl
    {
        /// <summary>
        /// Progress overlay that only loads its XAML; no code-behind behaviour.
        /// </summary>
        public ReconnectingOverlay()
        {
            InitializeComponent();
        }
    }
}
