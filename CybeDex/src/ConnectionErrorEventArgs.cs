/*
 * Carries a ConnectionError as the data of a connection-error event. It either wraps an existing
 * ConnectionError or builds one from a numeric error code, a resolver and the status before the
 * failure. It is marked DataContract, and the KnownType list names the status, error and string
 * types for the serializer.
 */
using CybeDex.Enums;
using CybeDex.Interfaces;
using System;
using System.Runtime.Serialization;

namespace CybeDex
{
	/// <summary>
	///     Event args for ConnectionError event
	/// </summary>
	[DataContract]
	[KnownType(typeof(ConnectionStatus))]
	[KnownType(typeof(ConnectionError))]
	[KnownType(typeof(String))]
	public class ConnectionErrorEventArgs : EventArgs
	{
		public ConnectionErrorEventArgs(ConnectionError connectionError)
		{
			ConnectionError = connectionError;
		}

		/// <summary>
		/// This overload hands the code, resolver and previous status straight to the
		/// ConnectionError constructor; this class resolves nothing itself.
		/// </summary>
		public ConnectionErrorEventArgs(int errorCode, IErrorMessageResolver errorMessageResolver, ConnectionStatus previousStatus)
		{
			ConnectionError = new ConnectionError(errorCode, errorMessageResolver, previousStatus);
		}

		#region Properties

		/// <summary>
		/// The public setter lets handlers replace the error after construction.
		/// </summary>
		[DataMember]
		public ConnectionError ConnectionError { get; set; }

		#endregion
	}
}
