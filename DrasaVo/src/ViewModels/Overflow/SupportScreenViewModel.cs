/*
 * Backs a support screen with three bound commands: one opens the help-center link through the
 * resolved IUrls service, and two show one of two contact-support view models on the secondary
 * layer. Both child view models are built once in the constructor, so every launch reuses the same
 * instance and any state it holds. This screen owns them and disposes them with itself.
 */
using System.Windows.Input;
using Catel.Data;
using Catel.MVVM;
using DrasaVo.Core.Interfaces;
using DrasaVo.ViewModels.Layers;
using DrasaVo.ViewModels.Overflow.Support;

namespace DrasaVo.ViewModels.Overflow
{
    public class SupportScreenViewModel : SecondaryScreenViewModel
    {
        /// <summary>
        /// Built once with the Support type and shown on each LaunchContactSupport; ReportABugVM is
        /// the same class built with the Bug type.
        /// </summary>
        private readonly ContactSupportViewModel ContactSupportVM;
        private readonly ContactSupportViewModel ReportABugVM;
        
        public SupportScreenViewModel()
         {
            ContactSupportVM = new ContactSupportViewModel(ContactSupportViewType.Support);
            ReportABugVM = new ContactSupportViewModel(ContactSupportViewType.Bug);

            HelpCenterCommand = new Command(() =>
            {
                // Services are resolved when the command runs, not at construction.
                Resolve<IUrls>().TryOpenLink(Resolve<IUrls>().HelpCenterLink);
            });
            
            LaunchContactSupport = new Command(() =>
            {
                Resolve<ISecondaryLayer>().Show(ContactSupportVM);
            });
            
            LaunchReportABug= new Command(() =>
            {
                Resolve<ISecondaryLayer>().Show(ReportABugVM);
            });
            
        }


        /// <summary>
        /// Registered as Catel properties with a null default so bindings get change notification;
        /// the constructor assigns the actual commands.
        /// </summary>
        public static readonly PropertyData HelpCenterCommandProperty
            = RegisterProperty(nameof(HelpCenterCommand), typeof(ICommand), null);
        public ICommand HelpCenterCommand
        {
            get => GetValue<ICommand>(HelpCenterCommandProperty);
            set => SetValue(HelpCenterCommandProperty, value);
        }
        
        public static readonly PropertyData LaunchContactSupportProperty
            = RegisterProperty(nameof(LaunchContactSupport), typeof(ICommand), null);
        public ICommand LaunchContactSupport
        {
            get => GetValue<ICommand>(LaunchContactSupportProperty);
            set => SetValue(LaunchContactSupportProperty, value);
        }
        
        public static readonly PropertyData LaunchReportABugProperty
            = RegisterProperty(nameof(LaunchReportABug), typeof(ICommand), null);
        public ICommand LaunchReportABug
        {
            get => GetValue<ICommand>(LaunchReportABugProperty);
            set => SetValue(LaunchReportABugProperty, value);
        }
        


        protected override void Dispose(bool isDisposing)
        {
            // Makes repeated Dispose calls a no-op, so the children are not disposed twice.
            if (IsDisposed)
            {
                return;
            }

            base.Dispose(isDisposing);
            // Children are disposed only on explicit disposal, after the base cleanup.
            if (isDisposing)
            {
                ContactSupportVM?.Dispose();
                ReportABugVM?.Dispose();
            }
        }
        
    }
}
