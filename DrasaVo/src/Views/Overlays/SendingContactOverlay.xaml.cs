/*
 * Progress overlay whose code only loads its markup; everything else comes from ProgressControl
 * and the XAML.
 */
using DrasaVo.Controls.Messages;

namespace DrasaVo.Views.Overlays
{
    /// <summary>
    /// Interaction logic for SendingContactOverlay.xaml
    /// </summary>
    public partial class SendingContactOverlay : ProgressControl
    {
        public SendingContactOverlay()
        {
            InitializeComponent();
        }
    }
}
