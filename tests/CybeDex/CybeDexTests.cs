/*
 * Checks parts of the CybeDex library in-process: the server locations JSON read into servers,
 * OpenVPN allowed ports filled from a protocol config spec, a selected port clamped into them,
 * error codes mapped to connection error types, the connection log's buffer, file and update
 * event, and the log paths. The constructor runs before each test. It registers the console logger
 * only if no ILogger is registered yet, and it registers a new VpnAppConfigEntries each time.
 */
using System;
using System.IO;
using System.Linq;
using Catel.IoC;
using CalroNor;
using CybeDex;
using CybeDex.Classes;
using CybeDex.Enums;
using CybeDex.Interfaces;
using Log;
using Newtonsoft.Json;
using WelleRo.TeltaLix;
using Xunit;

namespace Tests.CybeDex
{
    public class CybeDexTests
    {
        public CybeDexTests()
        {
            if (!ServiceLocator.Default.IsTypeRegistered<ILogger>())
            {
                ServiceLocator.Default.RegisterInstance<ILogger>(ConsoleLogger.Instance);
            }
            ServiceLocator.Default.RegisterInstance<IVpnAppConfigEntries>(new VpnAppConfigEntries());
        }

        [Fact]
        public void Locations_json_becomes_servers_with_their_protocols_ports_and_ips()
        {
            var json = @"{ ""locations"": [ {
                ""hostname"": ""us1.example.net"", ""name"": ""New York"", ""ip"": ""10.0.0.1"", ""rank"": 2,
                ""country_code"": ""US"", ""protocols"": [ ""OpenVPN-256"", ""Chameleon:v2"", ""IKEv2"", ""Telnet"" ],
                ""protocol_config"": { ""OpenVPN-256"": { ""ip"": ""10.0.0.2"", ""hostname"": ""ovpn-us1.example.net"",
                    ""ports"": { ""udp"": [ [ 1194, 1195 ] ] } } } } ] }";

            var server = JsonConvert.DeserializeObject<VpnInformationSpec>(json).VpnInformationServerLocations.Single();

            // The test expects known names to map to their enum values in order, Chameleon:v2 to
            // become Chameleon2, and the unknown Telnet to become Unset rather than being dropped.
            Assert.Equal(new[] { Protocol.OpenVPN256, Protocol.Chameleon2, Protocol.IKEv2, Protocol.Unset }, server.SupportedProtocols.ToArray());
            Assert.Equal("10.0.0.2", server.GetIpFor(Protocol.OpenVPN256));
            // IKEv2 has no protocol_config entry, so its address falls back to the location's own
            // ip.
            Assert.Equal("10.0.0.1", server.GetIpFor(Protocol.IKEv2));
            Assert.Equal("ovpn-us1.example.net", server.GetFqdnFor(Protocol.OpenVPN256));
            Assert.Equal(new[] { 1194, 1195 }, server.GetPortsFor(Protocol.OpenVPN256).Udp.Single());
            // The location's ip comes first, then the protocol's own ip.
            Assert.Equal(new[] { "10.0.0.1", "10.0.0.2" }, server.GetAllIPs());
            Assert.Equal(2, server.Rank);
        }

        [Fact]
        public void UpdateFromSpec_fills_the_allowed_ports_of_each_protocol()
        {
            var spec = JsonConvert.DeserializeObject<ProtocolConfigCollectionSpec>(@"{
                ""OpenVPN-256"": { ""ports"": { ""udp"": [ [ 5010, 5000 ], [ 7 ] ] } } }");
            var collection = new OpenVpnPortsAndTransportProtocolConfigCollection();

            collection.UpdateFromSpec(spec);

            var ports = collection[Protocol.OpenVPN256].AllowedPorts;
            // The reversed pair [5010, 5000] reads as 5000-5010, the single 7 does not appear, and
            // 1194 is present although the spec never names it.
            Assert.Equal("1194, 5000-5010", ports.ToString());
            Assert.True(ports.Contains(5005));
            Assert.False(ports.Contains(4999));
            // The count of 12 is 1194 plus the eleven ports 5000 to 5010. Indexing walks them in
            // ascending order, so 1194 is at 0, 5000 at 1 and 5003 at 4, and 12 is past the end.
            Assert.Equal(12, ports.GetPortCount());
            Assert.Equal(1194, ports[0]);
            Assert.Equal(5003, ports[4]);
            Assert.Throws<ArgumentOutOfRangeException>(() => ports[12]);
            // OpenVPN160 has no entry in the spec and keeps the single port 1194.
            Assert.Equal("1194", collection[Protocol.OpenVPN160].AllowedPorts.ToString());
            Assert.Equal(1194, collection[Protocol.OpenVPN256].SelectedPort);
        }

        [Fact]
        public void A_selected_port_outside_the_allowed_ports_is_clamped()
        {
            var config = new OpenVPNConfig();
            config.AllowedPorts.Ranges.Add(new PortRange { MinPort = 1000, MaxPort = 1010 });
            config.AllowedPorts.Ranges.Add(new PortRange { MinPort = 2000, MaxPort = 2010 });

            config.SelectedPort = 3000;
            // 3000 lies above both ranges and comes back as 2010, the top of the higher range.
            Assert.Equal(2010, config.SelectedPort);
            config.SelectedPort = 1500;
            // 1500 lies between the ranges and comes back as 1000, the lowest allowed port, not
            // the nearer 1010.
            Assert.Equal(1000, config.SelectedPort);
        }

        [Theory]
        [InlineData(typeof(OpenVpnErrorMessageResolver), (int)OpenVpnErrorCode.AuthFailed, ConnectionErrorType.AuthenticationFailure)]
        [InlineData(typeof(OpenVpnErrorMessageResolver), (int)OpenVpnErrorCode.PingTimeout, ConnectionErrorType.NetworkError)]
        [InlineData(typeof(GeneralVpnErrorMessageResolver), (int)GeneralVpnErrorCode.FailurePowerStateChange, ConnectionErrorType.PowerStateError)]
        [InlineData(typeof(RasErrorMessageResolver), 691, ConnectionErrorType.AuthenticationFailure)]
        [InlineData(typeof(RasErrorMessageResolver), 829, ConnectionErrorType.NetworkError)]
        [InlineData(typeof(WireGuardErrorMessageResolver), (int)WireGuardErrorType.MissingWintun, ConnectionErrorType.WireGuardWintunNotInstalled)]
        [InlineData(typeof(WireGuardErrorMessageResolver), (int)WireGuardErrorType.WinHttpRequestFailure, ConnectionErrorType.ServerUnreachable)]
        public void An_error_code_resolves_to_its_error_type(Type resolverType, int code, ConnectionErrorType expected)
        {
            var resolver = (IErrorMessageResolver)Activator.CreateInstance(resolverType);

            Assert.Equal(expected, resolver.ResolveConnectionErrorType(code));
        }

        [Fact]
        public void ConnectionLog_keeps_its_latest_entries_writes_them_and_reports_each()
        {
            // The folder under a new GUID does not exist yet, so the read at the end passes only
            // if ConnectionLog creates it.
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "connection.log");
            var log = new ConnectionLog(path) { MaximumConnectionLogBufferLength = 2 };
            var reported = 0;
            log.OnConnectionLogUpdate += (sender, e) => reported += e.ConnectionLogEntries.Count;

            log.Add(ConnectionLogEvent.ServiceAppStarted);
            log.Add(ConnectionLogEvent.ConnectionRequestSent, "us1.example.net, OpenVPN256");
            log.Add(ConnectionLogEvent.TunnelEstablished);
            log.Enabled = false;
            // Added while the log is disabled, ConnectionEnded is not buffered, not reported and
            // not written.
            log.Add(ConnectionLogEvent.ConnectionEnded);

            // With a buffer of two, the first entry is pushed out, and ConnectionRequestSent and
            // TunnelEstablished are listed as ConnectionStart and Connected.
            Assert.Equal(new[] { ConnectionLogEvent.ConnectionStart, ConnectionLogEvent.Connected }, log.Select(e => e.Event).ToArray());
            Assert.Equal(3, reported);
            var lines = File.ReadAllLines(path);
            // Unlike the two-entry buffer, the file keeps all three enabled entries, and the
            // second line ends with the event text followed by its detail.
            Assert.Equal(3, lines.Length);
            Assert.EndsWith("Connection Start: us1.example.net, OpenVPN256", lines[1]);
        }

        [Fact]
        public void VelneLorCommon_gives_the_log_paths()
        {
            // The base folder comes from the registered IInformation, so only the Logs subfolder
            // and the file names are fixed here.
            var logs = Path.Combine(ServiceLocator.Default.ResolveType<IInformation>().CommonApplicationDataFolder, "Logs");

            Assert.Equal(Path.Combine(logs, "VelneLorConnection.log"), VelneLorCommon.ConnectionLogPath);
            Assert.Equal(Path.Combine(logs, "QuaveVia.log"), VelneLorCommon.ServiceLogPath);
            Assert.Equal(Path.Combine(logs, "TroubleshootTesting.log"), VelneLorCommon.TroubleshootingDiagnosticsLogPath);
            // Only the OpenVPN log sits beside the assembly instead of in Logs.
            Assert.Equal(Path.Combine(Path.GetDirectoryName(typeof(VelneLorCommon).Assembly.Location), "openvpn.log"), VelneLorCommon.OpenVPNLogPath);
        }
    }
}
