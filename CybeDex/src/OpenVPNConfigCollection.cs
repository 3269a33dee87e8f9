/*
 * Keeps one OpenVPNConfig per protocol and refreshes their allowed ports from specs.
 * UpdateFromSpec runs under a lock and rebuilds the Chameleon, OpenVPN160 and OpenVPN256 entries
 * from a protocol spec. GetDefault builds the same three entries, each holding only its protocol's
 * default port. SetPortsForConfig replaces one config's ranges with a server's ranges for that
 * config's transport. Two collections are equal when their entries, sorted by protocol, serialize
 * to the same JSON.
 */
namespace CybeDex
{
  using System;
  using System.Linq;
  using Catel.IoC;
  using Log;
  using Classes;
  using Enums;

  [Serializable]
  public class OpenVpnPortsAndTransportProtocolConfigCollection : DictionarySerializationAid<Protocol, OpenVPNConfig>
  {
    /// <summary>
    /// Serializes calls to UpdateFromSpec, so two updates cannot interleave their clearing and
    /// refilling of the same configs.
    /// </summary>
    private object DeserializationLockObject = new object();

    public void UpdateFromSpec(ProtocolConfigCollectionSpec protocolConfigCollectionSpec)
    {
      lock (this.DeserializationLockObject)
      {
        if (protocolConfigCollectionSpec == null)
        {
          return;
        }

        var aLogger = ServiceLocator.Default.ResolveType<Log.ILogger>();

        SetPortsForProtocol(Protocol.Chameleon, protocolConfigCollectionSpec.Chameleon, this);
        SetPortsForProtocol(Protocol.OpenVPN160, protocolConfigCollectionSpec.OpenVPN160, this);
        SetPortsForProtocol(Protocol.OpenVPN256, protocolConfigCollectionSpec.OpenVPN256, this);
      }
    }

    private static void SetPortsForProtocol(Protocol protocol, ProtocolConfigSpec protocolConfigSpec, OpenVpnPortsAndTransportProtocolConfigCollection collection)
    {
      var aLogger = ServiceLocator.Default.ResolveType<Log.ILogger>();
      OpenVPNConfig config;
      int selectedAutomaticPort, selectedManualPort;

      // An existing config keeps its selected ports, which are read before its allowed ports are
      // cleared. A new config starts on UDP in automatic mode, with both ports at the protocol's
      // default.
      if (collection.ContainsKey(protocol))
      {
        config = collection[protocol];
        selectedAutomaticPort = config.SelectedAutomaticPort;
        selectedManualPort = config.SelectedManualPort;
        collection[protocol].AllowedPorts.Clear();
      }
      else
      {
        selectedAutomaticPort = protocol.GetDefaultPort();
        selectedManualPort = protocol.GetDefaultPort();
        config = new OpenVPNConfig()
        {
          TransportProtocol = Transport.UDP,
          AutomaticPortSelection = true
        };
        collection.Add(protocol, config);
      }

      // The protocol's default port is always added as a single-port range, so it stays allowed
      // even when the spec lists no usable ranges.
      config.AllowedPorts.Ranges.Add(new PortRange() { MinPort = protocol.GetDefaultPort(), MaxPort = protocol.GetDefaultPort() });
      if (protocolConfigSpec != null && protocolConfigSpec.Ports != null)
      {
        foreach (var port in protocolConfigSpec.Ports.Udp)
        {
          // Each UDP entry is a list of ports, read as a span from its smallest value to its
          // largest, so [1300, 1200] becomes 1200–1300; entries with fewer than two values are
          // skipped.
          if (port.Count < 2)
          {
            aLogger.Log(Log.AlertLevels.Medium, "Invalid port range being ignored for {0}/udp.", protocol.ToFriendlyString());
            continue;
          }

          config.AllowedPorts.Ranges.Add(new PortRange() { MinPort = port.Min(), MaxPort = port.Max() });
        }
        // Restored only after all ranges are in place, so the setters clamp each saved port
        // against the final ranges; this happens only when the spec carries ports.
        config.SelectedAutomaticPort = selectedAutomaticPort;
        config.SelectedManualPort = selectedManualPort;
      }
    }

    /// <summary>
    /// Puts a server's own port ranges for the config's transport in place of its allowed ports,
    /// keeping the selected ports where the new ranges hold them.
    /// </summary>
    public static void SetPortsForConfig(PortRangeCollectionSpec portRangeCollectionSpec, OpenVPNConfig config)
    {
      var aLogger = ServiceLocator.Default.ResolveType<Log.ILogger>();
      // Uses the TCP ranges for a TCP config and the UDP ranges otherwise; when the chosen list is
      // null, the config is left untouched.
      var ports = config.TransportProtocol == Transport.TCP ? portRangeCollectionSpec.Tcp : portRangeCollectionSpec.Udp;
      if (ports == null)
      {
        return;
      }

      int selectedAutomaticPort = config.SelectedAutomaticPort, selectedManualPort = config.SelectedManualPort;
      // Unlike SetPortsForProtocol, this does not re-add the default port, so only the server's
      // ranges remain allowed.
      config.AllowedPorts.Ranges.Clear();
      foreach (var port in ports)
      {
        if (port.Count < 2)
        {
          aLogger.Log(Log.AlertLevels.Medium, "Invalid server port range being ignored for {0}.", config.TransportProtocol);
          continue;
        }

        config.AllowedPorts.Ranges.Add(new PortRange() { MinPort = port.Min(), MaxPort = port.Max() });
      }
      config.SelectedAutomaticPort = selectedAutomaticPort;
      config.SelectedManualPort = selectedManualPort;
    }

    public static OpenVpnPortsAndTransportProtocolConfigCollection GetDefault()
    {
      var defaultSettings = new OpenVpnPortsAndTransportProtocolConfigCollection();

      SetPortsForProtocol(Protocol.Chameleon, null, defaultSettings);
      SetPortsForProtocol(Protocol.OpenVPN160, null, defaultSettings);
      SetPortsForProtocol(Protocol.OpenVPN256, null, defaultSettings);

      return defaultSettings;
    }

    /// <summary>
    /// Equal when both hold the same configuration for the same protocols, as the interface
    /// checks the service's echo of a configuration it set.
    /// </summary>
    public override bool Equals(object obj)
    {
      return obj is OpenVpnPortsAndTransportProtocolConfigCollection other && Describe(this) == Describe(other);
    }

    public override int GetHashCode()
    {
      return Count;
    }

    private static string Describe(OpenVpnPortsAndTransportProtocolConfigCollection collection)
    {
      // Sorting by protocol makes the comparison independent of the order in which entries were
      // added.
      return Newtonsoft.Json.JsonConvert.SerializeObject(collection.OrderBy(entry => entry.Key));
    }
  }
}
