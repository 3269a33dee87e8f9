/*
 * Holds fixed OpenVPN text. It has one option string that sets the auth digest, cipher, key size
 * and TLS cipher, the state names OpenVPN reports, and fragments of its messages for credential
 * requests and auth failures, busy or missing TAP adapters, TLS errors, failed routes and finished
 * initialization.
 */
namespace CybeDex
{
	/// <summary>
	/// All members are const, so their values are compiled into each assembly that uses them, and
	/// changing one means rebuilding those callers.
	/// </summary>
	public class OpenVpnConstants
	{
		/*Cipher and Digest settings for OpenVPN*/
		public const string EncryptOpt = "--auth SHA256 --cipher AES-256-CBC --keysize 256 --tls-cipher TLS-DHE-RSA-WITH-AES-256-CBC-SHA";

		/*2.5.0_1 State constants*/
		public const string StateConnecting = "CONNECTING";
		public const string StateWait = "WAIT";
		public const string StateAuth = "AUTH";
		public const string StateGetConfig = "GET_CONFIG";
		public const string StateAssignIP = "ASSIGN_IP";
		public const string StateAddRoutes = "ADD_ROUTES";
		public const string StateConnected = "CONNECTED";
		public const string StateReconnecting = "RECONNECTING";
		public const string StateExiting = "EXITING";

		/*Openvpn error strings */
		public const string AuthFailedStr = "AUTH_FAILED";
		/// <summary>
		/// This joins the RECONNECTING state name and an auth-failure reason with a comma.
		/// </summary>
		public const string AuthFailInterface = "RECONNECTING,auth-failure";
		public const string AuthFailVerificationFailed = "PASSWORD:Verification Failed: 'Auth'";

		public const string PasswordStr = "PASSWORD:Need 'Auth' username/password";
		public const string SuccessUser = "SUCCESS: 'Auth' username entered, but not yet verified";
		public const string SuccessPass = "SUCCESS: 'Auth' password entered, but not yet verified";
		/// <summary>
		/// These are three wordings of the in-use adapter message, differing in the adapter name
		/// and a trailing period. Matching all of them needs all three strings.
		/// </summary>
		public const string NoAvailableTapAdapterStr = "All TAP-Win32 adapters on this system are currently in use.";
		public const string NoAvailableTapAdapterStr1 = "All TAP-Windows adapters on this system are currently in use";
		public const string NoAvailableTapAdapterStr2 = "All TAP-VelneLor adapters on this system are currently in use";
		/// <summary>
		/// This holds only the start of the message, up to the hyphen, so it fits whatever adapter
		/// name follows.
		/// </summary>
		public const string NoTapAdaptersInstalled = "There are no TAP-";
		public const string RouteAdditionFailedStr = "route addition failed";
		/// <summary>
		/// This is only a prefix; the text after "seems" is not fixed here.
		/// </summary>
		public const string BandWidthSlowStr = "Bandwidth speed seems";
		/// <summary>
		/// The 60-second figure is part of the literal text, so a message with another timeout
		/// would not contain this string.
		/// </summary>
		public const string TlsKeyNegotiationFailed = "TLS Error: TLS key negotiation failed to occur within 60 seconds";
		public const string TlsHandShakeFailed = "TLS Error: TLS handshake failed";
		public const string TlsKeySyncError = "TLS Error: local/remote TLS keys are out of sync";
		public const string TapDriverFailed = "TAP Driver fails";
		public const string TapCreateFailed = "CreateFile failed on TAP device";
		public const string CannotReachInternetStr = "Cannot reach the internet";
		public const string InitializationComplete = "Initialization Sequence Completed";
		/// <summary>
		/// InitializationComplete is a prefix of this string, so a contains test for the shorter
		/// one also matches this one. Test this one first to tell the two apart.
		/// </summary>
		public const string InitializationCompleteWithErrors = "Initialization Sequence Completed With Errors";
		/// <summary>
		/// Logged by --mtu-test, followed by the [tried,actual] sizes of both directions.
		/// </summary>
		public const string MtuTestCompleted = "Empirical MTU test completed";

		/// <summary>
		/// OmiPasswordAuthFailed and OmiPasswordAuthRequested are substrings of
		/// AuthFailVerificationFailed and PasswordStr, without the "PASSWORD:" prefix.
		/// </summary>
		public const string OmiHoldReleaseRequested = "Waiting for hold release";
		public const string OmiPasswordAuthFailed = "Verification Failed: 'Auth'";
		public const string OmiPasswordAuthRequested = "Need 'Auth' username/password";

		public const string TerminatingDueToInactivityTimeout = "Inactivity timeout (--ping-restart), restarting";
		public const string TerminatingDueToRemoteDisconnect = "Unable to read data from the transport connection: An existing connection was forcibly closed by the remote host.";
	}
}
