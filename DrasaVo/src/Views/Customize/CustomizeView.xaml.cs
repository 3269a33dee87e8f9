using System.Windows.Controls;

namespace DrasaVo.Views.Customize
{
    /// <summary>
    /// The customize screen of the main screen.
    /// </summary>
    public partial class CustomizeView : UserControl
    {
        public CustomizeView()
        {
            InitializeComponent();
        }
    }
}
