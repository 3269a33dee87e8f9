/*
 * A base for settings-screen view models. Each property change whose new value differs from the
 * old one is first passed to the subclass's HandlePossibleSettingChanged, together with the
 * resolved settings service, and only then to the base change handling. Subclasses push the change
 * through TryExecuteUpdateFunction. That method logs the change, holds IsUpdatingState true while
 * the update is awaited, calls the failure callback if an exception is thrown, and shows a failure
 * notification whenever the update does not report success.
 */
using System;
using System.Threading.Tasks;
using Catel.Data;
using Log;
using WelleRo.Utilities;
using DrasaVo.Core.Interfaces;
using DrasaVo.Core.Services;
using DrasaVo.Enums.Layers;
using DrasaVo.Localization;
using DrasaVo.ViewModels.Layers;

namespace DrasaVo.ViewModels.Customize
{
    public abstract class CustomizeFeatureViewModel : SecondaryScreenViewModel
    {
        public static readonly PropertyData IsUpdatingStateProperty = RegisterProperty(nameof(IsUpdatingState), typeof(bool), isModelBaseProperty: true);
        
        public CustomizeFeatureViewModel()
        {
        }

        public CustomizeFeatureViewModel(AnimationStartingPosition animationStartingPosition) : base(animationStartingPosition)
        {
        }

        public bool IsUpdatingState
        {
            get { return GetValue<bool>(IsUpdatingStateProperty); }
            set { SetValue(IsUpdatingStateProperty, value); }
        }

        protected abstract string ClassName { get; }
        
        protected abstract void HandlePossibleSettingChanged(AdvancedPropertyChangedEventArgs e, ISimpleSettingsService settings);

        protected override void OnPropertyChanged(AdvancedPropertyChangedEventArgs e)
        {
            var settings = this.ResolveOrDefault<ISimpleSettingsService>();
            // A change is ignored when no settings service is registered or when old and new
            // values are equal by object.Equals, so boxed values compare by value and reassigning
            // the same value sends nothing.
            if (e is not null && settings is not null && !Equals(e.NewValue, e.OldValue))
            {
                HandlePossibleSettingChanged(e, settings);
            }
            
            base.OnPropertyChanged(e);
        }

        protected void SignalSettingUpdateFailed()
        {
            var ui = this.Resolve<IUiHelper>();
            var notifications = this.ResolveOrDefault<INotificationLayer>();
            // Without a notification layer the failure is not shown to the user at all. Otherwise
            // the notification is queued through the UI helper's dispatch and not awaited.
            if (notifications is null)
            {
                return;
            }
            
            ui.DispatchAsync(async () => await notifications.Show(Resources.FailedToApplyChanges));
        }
        
        /// <summary>
        /// Returns true only when the update function completes and returns true. onFailure runs
        /// only on an exception: if the update returns false, no rollback happens, but the
        /// notification still shows and false is returned.
        /// </summary>
        protected async Task<bool> TryExecuteUpdateFunction<T>(string settingName, Func<T, Task<bool>> tryUpdateFunction, Action onFailure, T newValue, object oldValue)
        {
            if (tryUpdateFunction is null)
            {
                throw new ArgumentNullException(nameof(tryUpdateFunction));
            }
            
            var logger = this.ResolveOrDefault<ILogger>();
            var success = false;
            try
            {
                logger?.Log(AlertLevels.Info, $"{ClassName} updating {settingName} from {oldValue} to {newValue}");
                IsUpdatingState = true;
                success = await tryUpdateFunction(newValue);
            }
            catch (Exception e)
            {
                logger?.Log(AlertLevels.Error, $"Failed to update {settingName} from {oldValue} to {newValue}: {e}");
                onFailure();
            }
            finally
            {
                // Cleared in finally so the busy flag drops even after an exception.
                IsUpdatingState = false;
                
                if (!success)
                {
                    SignalSettingUpdateFailed();
                }
            }

            return success;
        }
    }
}
