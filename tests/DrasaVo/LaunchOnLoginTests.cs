/*
 * Tests that the launch-on-login service writes and deletes a registry value named after this
 * process's main module under the current user's Run key. Each test starts the service with
 * "--test" through its own UiHost, resolves the service and reads the key directly through Value.
 * Dispose stops the host first and then deletes the value, so the next test starts without it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using DrasaVo.Core.Services;
using DrasaVo.Messages.SettingsMessages;
using Microsoft.Win32;
using Tests.QuaveVia;
using Xunit;

namespace Tests.DrasaVo
{
    /// <summary>
    /// The interface's launch on login: the value of its program under the current user's Run key,
    /// in Mono's own registry (under the home folder), removed again after each test.
    /// </summary>
    public class LaunchOnLoginTests : IDisposable
    {
        private const string Run = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// The value's name is this process's main module file name (the test runner's), the same
        /// name that Value reads and Dispose deletes.
        /// </summary>
        private static readonly string Name = Process.GetCurrentProcess().MainModule.ModuleName;
        private readonly UiHost _ui = new UiHost(new ServiceHost());

        public void Dispose()
        {
            _ui.Dispose();
            // The key is opened writable and is null when the Run key does not exist; DeleteValue
            // with false does not throw on a missing value, so cleanup works after either test.
            using (var key = Registry.CurrentUser.OpenSubKey(Run, true))
                key?.DeleteValue(Name, false);
        }

        [Fact]
        public async Task Adding_and_removing_the_program_sets_and_deletes_its_Run_value_and_announces_each()
        {
            await _ui.Start("--test");
            var launch = _ui.Resolve<ILaunchOnLoginService>();
            var added = UiHost.Next<LaunchOnLoginChangedMessage, bool>();

            launch.AddAppToStartup();

            Assert.True((await added).Data);
            Assert.True(File.Exists((string)Value()));
            // Next completes only once, so a second subscription is made for the removal
            // announcement.
            var removed = UiHost.Next<LaunchOnLoginChangedMessage, bool>();

            launch.RemoveAppFromStartup();

            Assert.False((await removed).Data);
            Assert.Null(Value());
            Assert.False(launch.IsAppSetToStartOnSystemLogin);
        }

        [Fact]
        public async Task A_Run_value_found_at_start_counts_as_set_and_is_pointed_at_the_program()
        {
            using (var key = Registry.CurrentUser.CreateSubKey(Run))
                key.SetValue(Name, "moved.exe");

            await _ui.Start("--test");

            Assert.True(_ui.Resolve<ILaunchOnLoginService>().IsAppSetToStartOnSystemLogin);
            Assert.True(File.Exists((string)Value()));
        }

        private static object Value()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(Run))
                return key?.GetValue(Name);
        }
    }
}
