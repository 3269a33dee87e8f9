using DrasaVo.Controls.Messages;

namespace DrasaVo.Views.Overlays
{
    /// <summary>
    /// Interaction logic for LoggingInOverlay.xaml
    /// </summary>
    public partial class LoggingInOverlay : ProgressControl
    {
        /// <summary>
        /// Progress overlay that only loads its XAML; no code-behind behaviour.
        /// </summary>
        public LoggingInOverlay()
        {
            InitializeComponent();
        }
    }
}
