using CybeDex.Enums;
using System;

namespace CybeDex {
  /// <summary>
  /// Plain EventArgs with no data contract, so it is raised in-process rather than serialized.
  /// State is fixed at construction.
  /// </summary>
  public class OpenVpnConnectionStateEventArgs : EventArgs {
    #region CONSTRUCTOR
    public OpenVpnConnectionStateEventArgs(OpenVpnConnectionState state) {
      State = state;
    }

    #endregion //CONSTRUCTOR

    #region PROPERTIES

    public OpenVpnConnectionState State { get; private set; }
    #endregion //PROPERTIES
  }

  /// <summary>
  /// A state that ends or restarts the tunnel, with the reason the connector records for it. The
  /// overwrite flags say whether the reason and message replace ones already recorded.
  /// </summary>
  public class OpenVPNConnectionTerminatedEventArgs : OpenVpnConnectionStateEventArgs {
    public OpenVPNConnectionTerminatedEventArgs(OpenVpnConnectionState state, ConnectionTerminationAnalyticsReasons reason, string debugMessage, bool overwriteReason, bool overwriteDebugMessage) : base(state) {
      Reason = reason;
      DebugMessage = debugMessage;
      OverwriteReason = overwriteReason;
      OverwriteDebugMessage = overwriteDebugMessage;
    }

    public ConnectionTerminationAnalyticsReasons Reason { get; }
    public string DebugMessage { get; }
    public bool OverwriteReason { get; }
    public bool OverwriteDebugMessage { get; }
  }
}
