/*
 * Code-behind for a XAML user control; its constructor only loads the markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace DrasaVo.Views.Legacy
{
    public partial class DialogView : UserControl
    {
        public DialogView()
        {
            this.InitializeComponent();
        }
    }
}
