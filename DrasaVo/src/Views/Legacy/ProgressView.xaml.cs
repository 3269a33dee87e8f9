/*
 * Code-behind for a partial view; construction just loads its XAML markup.
 */
using System.Windows;

namespace DrasaVo.Views.Legacy
{
    public partial class ProgressView
    {
        public ProgressView()
        {
            this.InitializeComponent();
        }
    }
}
