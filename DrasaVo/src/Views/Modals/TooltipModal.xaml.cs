using DrasaVo.Controls.Messages;

namespace DrasaVo.Views.Modals
{
    /// <summary>
    /// Interaction logic for TooltipModal.xaml
    /// </summary>
    public partial class TooltipModal
    {
        /// <summary>
        /// All content is declared in the XAML; nothing is set here.
        /// </summary>
        public TooltipModal()
        {
            InitializeComponent();
        }
    }
}
