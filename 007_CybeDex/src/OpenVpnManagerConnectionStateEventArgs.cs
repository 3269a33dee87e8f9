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
}
