using DrasaVo.Controls.Messages;

namespace DrasaVo.Views.Overlays
{
    /// <summary>
    /// Interaction logic for DisconnectingOverlay.xaml
    /// </summary>
    public partial class DisconnectingOverlay : ProgressControl
    {
        /// <summary>
        /// Progress overlay that only loads its XAML; no code-behind behaviour.
        /// </summary>
        public DisconnectingOverlay()
        {
            InitializeComponent();
        }
    }
}
