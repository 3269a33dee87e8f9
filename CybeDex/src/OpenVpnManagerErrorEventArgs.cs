using CybeDex.Enums;
using System;

namespace CybeDex {
  /// <summary>
  /// An error the OpenVPN manager read from openvpn, with the status the tunnel had before it.
  /// </summary>
  public class OpenVpnManagerErrorEventArgs : EventArgs {
    public OpenVpnManagerErrorEventArgs(OpenVpnErrorCode errorCode, ConnectionStatus previousStatus) {
      ErrorCode = errorCode;
      PreviousStatus = previousStatus;
    }

    public OpenVpnErrorCode ErrorCode { get; }
    public ConnectionStatus PreviousStatus { get; }
  }
}
