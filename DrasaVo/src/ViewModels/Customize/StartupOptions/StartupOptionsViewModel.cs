using Catel.Data;
using Catel.IoC;
using Catel.Messaging;
using Catel.MVVM;
using Catel.Services;
using WelleRo.Utilities;
using System.Linq;
using DrasaVo.Core.Services;
using DrasaVo.Messages.SettingsMessages;
using Log;
using DrasaVo.Enums.Layers;

namespace DrasaVo.ViewModels.Customize.StartupOptions
{
	public class StartupOptionsViewModel : CustomizeFeatureViewModel, IStartupOptionsViewModel
	{
		#region OVERRIDES of BaseLayerViewModel

		protected override string ClassName { get; } = "StartupOptionsViewModel";

		#endregion

		#region CONSTRUCTORS

		public StartupOptionsViewModel() : base(Enums.Layers.AnimationStartingPosition.Right)
		{
			MessageBase<LaunchOnLoginChangedMessage, bool>.Register(this, HandleLaunchOnLoginChangedMessage);
			MessageBase<ConnectOnLaunchChangedMessage, bool>.Register(this, HandleConnectOnLaunchChangedMessage);
			MessageBase<ConnectOnStartupChangedMessage, bool>.Register(this, HandleConnectOnStartupChangedMessage);

			// Runs after the message registrations, so the initial values come straight from the
			// services. A change that arrives during construction is still picked up by the
			// handlers.
			Resync();
		}

		#endregion

		#region Properties

		/// <summary>
		/// Gets or sets the connect on launch is enabled property
		/// </summary>
		public bool ConnectOnLaunchIsEnabled
		{
			get => GetValue<bool>(ConnectOnLaunchIsEnabledProperty);
			set => SetValue(ConnectOnLaunchIsEnabledProperty, value);
		}

		/// <summary>
		/// Gets or sets the connect on startup is enabled property
		/// </summary>
		public bool ConnectOnStartupIsEnabled
		{
			get => GetValue<bool>(ConnectOnStartupIsEnabledProperty);
			set => SetValue(ConnectOnStartupIsEnabledProperty, value);
		}

		/// <summary>
		/// Gets or sets the launch on login is enabled property
		/// </summary>
		public bool LaunchOnLoginIsEnabled
		{
			get => GetValue<bool>(LaunchOnLoginIsEnabledProperty);
			set => SetValue(LaunchOnLoginIsEnabledProperty, value);
		}

		#endregion

		#region IDisposable

		/// <summary>
		/// Each of the three registrations made in the constructor is undone here. Without this,
		/// the messenger would keep invoking handlers on a disposed view model.
		/// </summary>
		protected override void Dispose(bool isDisposing)
		{
			if (isDisposing)
			{
				MessageBase<ConnectOnLaunchChangedMessage, bool>.Unregister(this, HandleConnectOnLaunchChangedMessage);
				MessageBase<ConnectOnStartupChangedMessage, bool>.Unregister(this, HandleConnectOnStartupChangedMessage);
				MessageBase<LaunchOnLoginChangedMessage, bool>.Unregister(this, HandleLaunchOnLoginChangedMessage);
			}

			base.Dispose(isDisposing);
		}

		#endregion

		/// <summary>
		/// Funnels updates from the viewmodel to the settings service
		/// </summary>
		/// <param name="args"></param>
		/// <param name="settings"></param>
		protected override void HandlePossibleSettingChanged(AdvancedPropertyChangedEventArgs args, ISimpleSettingsService settings)
		{
			// there's custom behavior for adding and removing the app to/from startup
			// as well as a check to see if that worked to handle here
			if (args.PropertyName == LaunchOnLoginIsEnabledProperty.Name)
			{
				var newValue = args.NewValue as bool?;

				this.ResolveOrDefault<ILogger>()?.Log(AlertLevels.Info,
					$"{nameof(StartupOptionsViewModel)} updating {nameof(LaunchOnLoginIsEnabledProperty)} from {args.OldValue} to {newValue}");

				// A missing or non-bool NewValue is treated as false, which removes the app from
				// startup.
				UpdateLaunchOnLogin( newValue.GetValueOrDefault() );
			}
			else if (args.PropertyName == ConnectOnLaunchIsEnabledProperty.Name)
			{
				// The old value is passed along with Resync so the update helper has what it needs
				// if the write fails. Resync reloads all three toggles from their services, not
				// just this one.
				this.TryExecuteUpdateFunction<bool>(nameof(ISimpleSettingsService.ConnectOnLaunch), settings.SetConnectOnLaunch,
					Resync,
					(args.NewValue as bool?).GetValueOrDefault(), args.OldValue);
			}
			else if (args.PropertyName == ConnectOnStartupIsEnabledProperty.Name)
			{
				this.TryExecuteUpdateFunction<bool>(nameof(ISimpleSettingsService.ConnectOnStartup), settings.SetConnectOnStartup,
					Resync,
					(args.NewValue as bool?).GetValueOrDefault(), args.OldValue);
			}
		}

		#region message handling

		/// <summary>
		/// This is how our backend updates get reflected in the view model
		/// </summary>
		/// <param name="msg"></param>
		private void HandleConnectOnLaunchChangedMessage(ConnectOnLaunchChangedMessage msg)
		{
			if (msg == null)
			{
				return;
			}

			var newValue = msg.Data;

			// no change necessary
			if (newValue == ConnectOnLaunchIsEnabled)
			{
				return;
			}

			ConnectOnLaunchIsEnabled = newValue;
		}

		/// <summary>
		/// This is how our backend updates get reflected in the view model
		/// </summary>
		/// <param name="msg"></param>
		private void HandleConnectOnStartupChangedMessage(ConnectOnStartupChangedMessage msg)
		{
			if (msg == null)
			{
				return;
			}

			var newValue = msg.Data;

			// no change necessary
			if (newValue == ConnectOnStartupIsEnabled)
			{
				return;
			}

			ConnectOnStartupIsEnabled = newValue;
		}

		/// <summary>
		/// This is how our backend updates get reflected in the view model
		/// </summary>
		/// <param name="msg"></param>
		private void HandleLaunchOnLoginChangedMessage(LaunchOnLoginChangedMessage msg)
		{
			if (msg == null)
			{
				return;
			}

			var newValue = msg.Data;

			// no change necessary
			if (newValue == LaunchOnLoginIsEnabled)
			{
				return;
			}

			LaunchOnLoginIsEnabled = newValue;
		}

		#endregion

		/// <summary>
		/// This is the best way to sync the directly resolved values that we need for the viewmodel
		/// </summary>
		private void Resync()
		{
			var launchOnLoginService = this.ResolveOrDefault<ILaunchOnLoginService>();
			// If a service cannot be resolved, every toggle falls back to false instead of
			// throwing.
			LaunchOnLoginIsEnabled = launchOnLoginService?.IsAppSetToStartOnSystemLogin ?? false;

			var settings = this.ResolveOrDefault<ISimpleSettingsService>();
			ConnectOnLaunchIsEnabled = settings?.ConnectOnLaunch ?? false;
			ConnectOnStartupIsEnabled = settings?.ConnectOnStartup ?? false;
		}
		
		/// <summary>
		/// Handles start on login updates, since this one uses a different service and a success flag
		/// </summary>
		/// <param name="launchOnLogin"></param>
		private void UpdateLaunchOnLogin(bool launchOnLogin)
		{
			var launchOnLoginService = this.ResolveOrDefault<ILaunchOnLoginService>();

			if (launchOnLogin)
			{
				// The service is used here without a null check, unlike in Resync. So this path
				// assumes ILaunchOnLoginService resolves whenever the toggle is changed.
				launchOnLoginService.AddAppToStartup();
			}
			else
			{
				launchOnLoginService.RemoveAppFromStartup();
			}

			// Checked again after the add or remove, because the call can return without the
			// setting taking effect. If the service reports a state that differs from what was
			// requested, the user is warned and the toggle is reset.
			if (launchOnLoginService.IsAppSetToStartOnSystemLogin != launchOnLogin)
			{
				// not a supported operation on this platform, reset and warn

				SignalSettingUpdateFailed();
				// Resync writes the actual service value back into LaunchOnLoginIsEnabled. That
				// write raises this handler again with the real state, and then the request and
				// the result match, so the retry stops there.
				Resync();
			}
		}

		#region Propertydata

		/// <summary>
		/// All three properties are registered with the same trailing flags. Keep them aligned so
		/// that every toggle's changes reach HandlePossibleSettingChanged in the same way.
		/// </summary>
		public static readonly PropertyData LaunchOnLoginIsEnabledProperty =
			RegisterProperty(nameof(LaunchOnLoginIsEnabled), typeof(bool), null, null, true, true);

		public static readonly PropertyData ConnectOnLaunchIsEnabledProperty =
			RegisterProperty(nameof(ConnectOnLaunchIsEnabled), typeof(bool), null, null, true, true);

		public static readonly PropertyData ConnectOnStartupIsEnabledProperty =
			RegisterProperty(nameof(ConnectOnStartupIsEnabled), typeof(bool), null, null, true, true);

		#endregion
	}
}
