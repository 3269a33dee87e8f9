/*
 * Checks that WFPManager hands its session, provider and sublayer names and GUIDs to the native
 * engine it installs. Each added filter should reach that engine with its action, weight and match
 * values, in call order. Uninstalling should remove both the engine and its filters. The native
 * side is inspected through WfpState.InstalledEngines, keyed by session GUID.
 */
using System;
using System.Linq;
using System.Net;
using LanneDex;
using NativeLanneDex;
using Xunit;

namespace Tests.LanneDex
{
    public class WFPManagerTests
    {
        /// <summary>
        /// Finds the engine installed for a session while holding the list's lock. SingleOrDefault
        /// returns null when none is installed and throws if two share the GUID.
        /// </summary>
        static NativeEngine Installed(Guid sessionGuid)
        {
            lock (WfpState.InstalledEngines)
                return WfpState.InstalledEngines.SingleOrDefault(engine => engine.SessionGuid == sessionGuid);
        }

        [Fact]
        public void Manager_installs_its_engine_adds_IPv6_and_bypass_filters_and_removes_all_on_uninstall()
        {
            // Fresh GUIDs keep this test's engine apart from any other engine installed in the
            // same process.
            Guid sessionGuid = Guid.NewGuid(), providerGuid = Guid.NewGuid(), subLayerGuid = Guid.NewGuid();
            var manager = new WFPManager("Test-Manager", "Test-Provider", "Test-SubLayer", sessionGuid, providerGuid, subLayerGuid);

            manager.InstallEngine();
            manager.AddIPv6DestinationFilter(FilterAction.Block, 5u, IPAddress.IPv6Loopback, 128, -1);
            manager.AddBypassFilter(15, "/apps/browser.exe", "Browser", IPAddress.Parse("192.168.1.20"));

            NativeEngine engine = Installed(sessionGuid);
            Assert.Equal(new object[] { "Test-Manager", "Test-Provider", "Test-SubLayer", providerGuid, subLayerGuid },
                new object[] { engine.SessionName, engine.ProviderName, engine.SubLayerName, engine.ProviderGuid, engine.SubLayerGuid });

            // Filters are read by index, so the block filter must be first and the bypass filter
            // second, in the order they were added.
            NativeFilter block = engine.Filters[0], bypass = engine.Filters[1];
            Assert.Equal(new object[] { 0x1001u, (byte)5, IPAddress.IPv6Loopback, (byte)128, (short)-1 },
                new object[] { block.Action, block.Weight, block.Address, block.PrefixLength, block.Port });
            Assert.Equal(new object[] { 0x1002u, (byte)15, "/apps/browser.exe", "Browser", IPAddress.Parse("192.168.1.20") },
                new object[] { bypass.Action, bypass.Weight, bypass.ApplicationPath, bypass.DisplayName, bypass.LocalAddress });

            manager.UninstallEngine();

            Assert.Null(Installed(sessionGuid));
            // The engine captured before uninstalling is checked again, so its filter list must be
            // emptied, not just the engine dropped from the installed list.
            Assert.Empty(engine.Filters);
        }
    }
}
