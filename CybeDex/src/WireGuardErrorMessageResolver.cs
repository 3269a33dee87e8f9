/*
 * Turns an integer WireGuard error code into a broader connection error category. The code is
 * first cast to WireGuardErrorType, then grouped into ConnectionErrorType, and
 * WireGuardErrorMessageResolver chains both steps for IErrorMessageResolver callers.
 */
using System;
using CybeDex.Enums;
using CybeDex.Interfaces;
using CalroNor;

namespace CybeDex
{
	public static class WireGuardErrorTypeExtensions
	{
		/// <summary>
		/// Casting an int to an enum keeps any value. An integer with no named member therefore
		/// comes back as that raw value, and it only becomes UnknownError later, through the
		/// default branch of ToConnectionErrorType.
		/// </summary>
		public static WireGuardErrorType ToWireGuardError(this int i)
		{
			try
			{
				return (WireGuardErrorType)i;
			}
			catch (Exception)
			{
				return WireGuardErrorType.UnknownError;
			}
		}

		/// <summary>
		/// Several different failures share one category. The tunnel, process, endpoint and key
		/// setup failures all become LocalProcessError, and the three HTTP or timeout failures
		/// become ServerUnreachable.
		/// </summary>
		public static ConnectionErrorType ToConnectionErrorType(this WireGuardErrorType wireGuardErrorType)
		{
			switch(wireGuardErrorType)
			{
				case WireGuardErrorType.SuccessfullyConnected:
					return ConnectionErrorType.AlreadyConnected;
				case WireGuardErrorType.Success:
					return ConnectionErrorType.Success;
				case WireGuardErrorType.WinHttpRequestFailure:
				case WireGuardErrorType.RequestTimedOut:
				case WireGuardErrorType.WinHttpBadResponse:
					return ConnectionErrorType.ServerUnreachable;
				case WireGuardErrorType.Forbidden:
					return ConnectionErrorType.AuthenticationFailure;
				case WireGuardErrorType.CreateWireGuardTunnelFailure:
				case WireGuardErrorType.CreateWireGuardTunnelConfigFailure:
				case WireGuardErrorType.CreateEventHandleFailure:
				case WireGuardErrorType.WireGuardEndpointFailure:
				case WireGuardErrorType.CreateProcessFailure:
				case WireGuardErrorType.GeneratePrivateKeyFailure:
				case WireGuardErrorType.ActiveTunnelNameNotSet:
					return ConnectionErrorType.LocalProcessError;
				case WireGuardErrorType.WireGuardMissingTunnelDll:
					return ConnectionErrorType.WireGuardMissingTunnelDll;
				case WireGuardErrorType.MissingWintun:
					return ConnectionErrorType.WireGuardWintunNotInstalled;
				case WireGuardErrorType.WireGuardMissingWireGuardNT:
					return ConnectionErrorType.WireGuardMissingWireGuardNT;
				default:
					return ConnectionErrorType.UnknownError;
			}
		}
	}

	public class WireGuardErrorMessageResolver : IErrorMessageResolver
	{
		public string ResolveErrorCode(int errorCode)
		{
			return null;
		}

		public ConnectionErrorType ResolveConnectionErrorType(int errorCode)
		{
			// An unrecognised code matches no case in the switch and so yields
			// ConnectionErrorType.UnknownError.
			return errorCode.ToWireGuardError().ToConnectionErrorType();
		}
	}
}
