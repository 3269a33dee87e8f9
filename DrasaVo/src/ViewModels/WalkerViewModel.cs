/*
 * Backs an onboarding walkthrough shown as a modal overlay, exposing the slide content and two
 * commands. Logging in replaces this overlay with the login view on the secondary layer. The trial
 * command opens a sign-up link and only logs when opening fails.
 */
using Catel.MVVM;
using System.Collections.Generic;
using System.Windows.Input;
using DrasaVo.Core.Interfaces;
using DrasaVo.Localization;
using DrasaVo.ViewModels.Layers;
using DrasaVo.ViewModels.Onboarding;
using DrasaVo.ViewModels.Walker;

namespace DrasaVo.ViewModels;

public class WalkerViewModel : ModalOverlayScreenViewModel
{
    public ICommand LogInCommand { get; }
    public ICommand TrialSignUpCommand { get; }

    public WalkerViewModel()
    {
        LogInCommand = new Command(Login);
        TrialSignUpCommand = new Command(OpenTrialSignUpLink);
    }

    private void Login()
    {
        var secondaryLayer = this.Resolve<ISecondaryLayer>();
        // Closed before the login view is shown, so this overlay does not stay behind it.
        secondaryLayer.Close(this);
        secondaryLayer.Show<ILoginViewModel>();
    }

    private void OpenTrialSignUpLink()
    {
        var urlProvider = this.Resolve<IUrls>();
        var result = urlProvider.TryOpenLink(urlProvider.TrialSignUpLink);
        if (!result)
        { 
            this.Resolve<Log.ILogger>().Log(Log.AlertLevels.ExtraLogging, "Could not open trial-sign-up link");
        }
    }

    /// <summary>
    /// Expression-bodied, so every read builds a new list of four slides from the current localized
    /// resources.
    /// </summary>
    public List<WalkerModel> Walkers => new()
    {
        new() { Header = Resources.Walker1Header1, HeaderWordsChangeFontAndColor = Resources.Walker1Header2, Image = "pack://application:,,,/Assets/Images/Nologo.png", Detail = Resources.Walker1Detail },
        new() { Header = Resources.Walker2Header1, HeaderWordsChangeFontAndColor = Resources.Walker2Header2, Image = "pack://application:,,,/Assets/Images/RelaimPrivacy.png", Detail = Resources.Walker2Detail },
        new() { Header = Resources.Walker3Header1, HeaderWordsChangeFontAndColor = Resources.Walker3Header2, Image = "pack://application:,,,/Assets/Images/SlowConnection.png", Detail = Resources.Walker3Detail },
        new() { Header = Resources.Walker4Header1, HeaderWordsChangeFontAndColor = Resources.Walker4Header2, Image = "pack://application:,,,/Assets/Images/GlobalNetwork.png", Detail = Resources.Walker4Detail },
    };
}
