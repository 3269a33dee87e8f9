/*
 * Forced-update overlay that labels its learn-more button with localized text followed by an
 * arrow.
 */
using DrasaVo.Localization;
using DrasaVo.Views.Layers;

namespace DrasaVo.Views.ModalOverlays
{
    public partial class ForceAppUpdate
    {
        public ForceAppUpdate()
        {
            InitializeComponent();
            LearnMoreButton.Content = Localization.Resources.LearnMore + " →";
        }
    }
}
