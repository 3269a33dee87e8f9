/*
 * Code-behind for the account upgrade screen that only loads its markup; the rest of its behaviour
 * comes from SecondaryScreen and the XAML.
 */
using System.Windows;
using System.Windows.Controls;
using Log;
using WelleRo.Utilities;
using DrasaVo.Core.Interfaces;
using DrasaVo.Core.Services;
using DrasaVo.Messages;
using DrasaVo.Views.Layers;

namespace DrasaVo.Views.Onboarding
{
    /// <summary>
    /// Interaction logic for UpgradeAccountView.xaml
    /// </summary>
    public partial class UpgradeAccountView : SecondaryScreen
    {
        public UpgradeAccountView()
        {
            InitializeComponent();
        }
    }
}
