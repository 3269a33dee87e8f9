using CybeDex.Enums;
using CybeDex.Interfaces;
using System;
using System.Text;
using CybeDex.PInvoke.Enums;

namespace CybeDex
{
	/// <summary>
	/// Turns dial-up error codes into text by asking the dial-up API first and falling back to the
	/// system message table.
	/// </summary>
	public class RasErrorMessageResolver : IErrorMessageResolver
	{
		/// <summary>
		/// Resolves an error code.
		/// </summary>
		/// <param name="errorCode">The error code.</param>
		/// <returns>A message string corresponding to the error code.</returns>
		public string ResolveErrorCode(int errorCode)
		{
			StringBuilder builder = new StringBuilder(1024);
			uint result = RasNativeMethods.GetErrorString(errorCode, builder, builder.Capacity);
			// The system lookup runs only when the dial-up call fails and leaves the buffer empty,
			// so a partial dial-up string is kept.
			if (result != 0 && string.IsNullOrEmpty(builder.ToString()))
			{
				// Error string was not found, try the system instead
				RasNativeMethods.K32FormatMessage(RasNativeMethods.FORMAT_MESSAGE_FROM_SYSTEM, IntPtr.Zero,
					(uint)errorCode, 0, builder, (uint)builder.Capacity, IntPtr.Zero);
			}
			// TrimEnd with an empty array strips trailing whitespace, such as the line break
			// system messages end with.
			return builder.ToString().TrimEnd(Array.Empty<char>());
		}

		/// <summary>
		/// Resolves the connection error type.
		/// </summary>
		/// <param name="errorCode">The error code.</param>
		/// <returns>The connection error type associated with the error code</returns>
		public ConnectionErrorType ResolveConnectionErrorType(int errorCode)
		{
			return RasErrorExtensions.ToRasError(errorCode).ToConnectionErrorType();
		}
	}
}
