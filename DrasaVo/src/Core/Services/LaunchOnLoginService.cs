/*
 * Keeps a per-user Windows startup entry for the running executable in step with an in-memory
 * flag. Construction first reads whether the Run key holds a value named after the process module.
 * It then writes the same flag back, so an existing entry is rewritten with the current executable
 * path. AddAppToStartup and RemoveAppFromStartup write or delete that value, and a real change of
 * the flag is broadcast with LaunchOnLoginChangedMessage. Registry failures are logged and leave
 * the flag unchanged.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Catel.IoC;
using Catel.Messaging;
using WelleRo.TeltaLix;
using WelleRo.Utilities;
using Log;
using DrasaVo.Messages.SettingsMessages;

namespace DrasaVo.Core.Services
{
    public class LaunchOnLoginService : ILaunchOnLoginService
    {
        public bool IsAppSetToStartOnSystemLogin { get; private set; }

        /// <summary>
        /// Windows launches the values under this Run key at user logon. The value name used is
        /// _appName and its data is _appPath.
        /// </summary>
        private const string _systemStartupRegKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        private static readonly string _appName = Process.GetCurrentProcess().MainModule?.ModuleName ?? "VelneLor";
        /// <summary>
        /// Computed once per process by the static initializer, and null if the lookup throws.
        /// </summary>
        private static readonly string _appPath = GetMainProcessFilePathOrDefault();

        public LaunchOnLoginService()
        {
            // The flag already equals the argument here, so the next call sends no change message.
            // It only rewrites or removes the registry value.
            ResyncSettingWithRegistry();
            UpdateRegistryWithSetting(IsAppSetToStartOnSystemLogin);
        }

        /// <inheritdoc />
        public void AddAppToStartup()
        {
            UpdateRegistryWithSetting(true);
        }

        /// <inheritdoc />
        public Task Initialize()
        {
            return Task.FromResult<object>(null);
        }

        /// <inheritdoc />
        public void RemoveAppFromStartup()
        {
            UpdateRegistryWithSetting(false);
        }

        /// <summary>Resyncs state with registry</summary>
        private void ResyncSettingWithRegistry()
        {
            var registry = this.Resolve<IRegistryUtilities>();

            try
            {
                IsAppSetToStartOnSystemLogin = registry.IsRegValueSet<string>(_systemStartupRegKey, _appName);
            }
            catch (Exception e)
            {
                this.ResolveOrDefault<ILogger>()?.Log(AlertLevels.Error, $"Error while trying to resync app launch on start with registry: {e}");
            }
        }

        /// <summary>
        /// Updates registry with state
        /// </summary>
        private void UpdateRegistryWithSetting(bool launchOnLogin)
        {
            var registry = this.Resolve<IRegistryUtilities>();
            try
            {
                if (launchOnLogin)
                {
                    registry.SetRegKey(_systemStartupRegKey, _appName, _appPath);
                }
                else
                {
                    registry.RemoveRegValue(_systemStartupRegKey, _appName);
                }

                // Only a real change of state updates the flag and notifies listeners, so repeated
                // Add calls send at most one message.
                if (launchOnLogin != IsAppSetToStartOnSystemLogin)
                {
                    IsAppSetToStartOnSystemLogin = launchOnLogin;
                    LaunchOnLoginChangedMessage.SendWith(launchOnLogin);
                }
            }
            catch (Exception e)
            {
                this.ResolveOrDefault<ILogger>()?.Log(AlertLevels.Error, $"Error while trying to resync registry with app launch on start: {e}");
            }
        }

        private static string GetMainProcessFilePathOrDefault()
        {
            try
            {
                // Prefers the application path from IInformation and falls back to the file name
                // of the current process's main module.
                return ServiceLocator.Default.ResolveOrDefault<IInformation>()?.ApplicationPath ?? Process.GetCurrentProcess().MainModule?.FileName;
            }
            catch (Exception e)
            {
                Catel.IoC.ServiceLocator.Default.TryResolveType<ILogger>()?.Log(AlertLevels.Error, $"{nameof(LaunchOnLoginService)} could not get file path of main UI process: {e}");
                return null;
            }
        }
    }
}
