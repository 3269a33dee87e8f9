/*
 * A modal whose constructor only loads its layout through InitializeComponent.
 */
using System.Windows;
using DrasaVo.Controls.Messages;

namespace DrasaVo.Views.AutomaticTroubleshooting
{
    public partial class StartModal : Modal
    {
        public StartModal()
        {
            InitializeComponent();
        }
    }
}
