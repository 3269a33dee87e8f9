/*
 * Provides content for the account-verification overlay. The constructor splits a localized
 * explanation around its braced placeholder into the text before and after it, and stores the
 * email to show in between. The support command opens a contact-support screen prefilled with that
 * email and then clears the verification overlay.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Catel.Data;
using Catel.IoC;
using Catel.MVVM;
using DrasaVo.Core.Interfaces;
using DrasaVo.Enums;
using DrasaVo.Localization;
using DrasaVo.ViewModels.Layers;
using DrasaVo.ViewModels.Onboarding;
using DrasaVo.ViewModels.Overflow.Support;

namespace DrasaVo.ViewModels.Onboarding
{
    public class VerifyAccountViewModel : FenlatecViewModel
    {
        public VerifyAccountViewModel(string email)
        {
            // Splitting 'Sent to {0}, check it' on the braces gives ['Sent to ', '0', ', check
            // it'], so First is 'Sent to ' and Last is ', check it'. With no braces there is one
            // part, and both hold the whole text.
            var split = Resources.EmailConfirmationExplanation.Split('{','}');
            EmailConfirmationExplanationFirst = split.First();
            EmailConfirmationExplanationLast = split.Last();
            EmailConfirmationExplanationEmail = email;

            OpenSupportCommand = new Command(async () => await OpenSupportScreenAsync());
        }

        public static readonly PropertyData EmailConfirmationExplanationEmailProperty = RegisterProperty(nameof(EmailConfirmationExplanationEmail), typeof(string));
        public static readonly PropertyData EmailConfirmationExplanationFirstProperty = RegisterProperty(nameof(EmailConfirmationExplanationFirst), typeof(string));
        public static readonly PropertyData EmailConfirmationExplanationLastProperty = RegisterProperty(nameof(EmailConfirmationExplanationLast), typeof(string));



        #region Commands
        public ICommand OpenSupportCommand { get; }

        #endregion

        public string EmailConfirmationExplanationEmail
        {
            get { return GetValue<string>(EmailConfirmationExplanationEmailProperty); }
            set { SetValue(EmailConfirmationExplanationEmailProperty, value); }
        }

        public string EmailConfirmationExplanationFirst
        {
            get { return GetValue<string>(EmailConfirmationExplanationFirstProperty); }
            set { SetValue(EmailConfirmationExplanationFirstProperty, value); }
        }

        public string EmailConfirmationExplanationLast
        {
            get { return GetValue<string>(EmailConfirmationExplanationLastProperty); }
            set { SetValue(EmailConfirmationExplanationLastProperty, value); }
        }


        private async Task OpenSupportScreenAsync()
        {
            // The Show task is not awaited, so the VerifyAccount overlay is cleared right after
            // the support screen is requested, not after that screen closes.
            this.Resolve<ISecondaryLayer>().Show(new ContactSupportViewModel(null, ContactSupportViewType.Support, false, EmailConfirmationExplanationEmail)).ConfigureAwait(false);
            await this.Resolve<IOverlayLayer>().Clear(Overlays.VerifyAccount);
        }
    }
}
