using DrasaVo.Controls.Messages;

namespace DrasaVo.Views.Overlays
{
    /// <summary>
    /// Interaction logic for OptimizingMTUOverlay.xaml
    /// </summary>
    public partial class OptimizingMTUOverlay : ProgressControl
    {
        /// <summary>
        /// Progress overlay that only loads its XAML; no code-behind behaviour.
        /// </summary>
        public OptimizingMTUOverlay()
        {
            InitializeComponent();
        }
    }
}
