/*
 * Keeps SelectedTapAdapter in step with the settings service. A SelectedTapAdapterChangedMessage
 * sets the property, and any set that changes the value runs through the base class hook into
 * SetSelectedTapAdapter. If that update throws, Resync reloads the stored value. The message
 * registration made in the constructor is removed when the view model is disposed.
 */
using Catel.Data;
using CybeDex.Enums;
using WelleRo.Utilities;
using DrasaVo.Core.Services;
using DrasaVo.Enums.Layers;
using DrasaVo.Messages.SettingsMessages;

namespace DrasaVo.ViewModels.Customize.TapAdapter
{
    public class TapAdapterViewModel : CustomizeFeatureViewModel, ITapAdapterViewModel
    {
        public static readonly PropertyData SelectedTapAdapterProperty = RegisterProperty(nameof(SelectedTapAdapter), typeof(TapAdapterType), isModelBaseProperty: true);
        
        public TapAdapterViewModel() : base(Enums.Layers.AnimationStartingPosition.Right)
        {
            SelectedTapAdapterChangedMessage.Register(this, HandleSelectedTapAdapterChangedMessage);
            
            // Runs after registering for the message and loads the stored adapter, or
            // default(TapAdapterType) when no settings service is registered.
            Resync();
        }
        
        protected override string ClassName { get; } = nameof(TapAdapterViewModel);
        
        public TapAdapterType SelectedTapAdapter
        {
            get => GetValue<TapAdapterType>(SelectedTapAdapterProperty);
            set => SetValue(SelectedTapAdapterProperty, value);
        }
        
        protected override void Dispose(bool isDisposing)
        {
            if (isDisposing)
            {
                SelectedTapAdapterChangedMessage.Unregister(this, HandleSelectedTapAdapterChangedMessage);
            }

            base.Dispose(isDisposing);
        }

        protected override void HandlePossibleSettingChanged(AdvancedPropertyChangedEventArgs e, ISimpleSettingsService settings)
        {
            if (e.PropertyName == SelectedTapAdapterProperty.Name)
            {
                // The returned task is not awaited, so the update runs in the background and its
                // outcome is handled inside TryExecuteUpdateFunction. Passing Resync as the
                // failure callback restores the stored value after an exception.
                TryExecuteUpdateFunction(nameof(settings.SelectedTapAdapter), settings.SetSelectedTapAdapter, Resync, (TapAdapterType)e.NewValue, e.OldValue);
            }
        }

        private void HandleSelectedTapAdapterChangedMessage(SelectedTapAdapterChangedMessage msg)
        {
            if (msg is null)
            {
                return;
            }
            
            var tapAdapter = msg.Data;
            // An equal value is skipped here, so echoing the current adapter back writes nothing.
            if (tapAdapter == SelectedTapAdapter)
            {
                return;
            }
            
            SelectedTapAdapter = tapAdapter;
        }

        private void Resync()
        {
            var settings = this.ResolveOrDefault<ISimpleSettingsService>();
            SelectedTapAdapter = settings?.SelectedTapAdapter ?? default(TapAdapterType);
        }
    }
}
