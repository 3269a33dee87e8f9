/*
 * A message with no payload, whose type alone carries the request, so serializing it writes
 * nothing and deserializing it reads nothing.
 */
using System;
using System.Runtime.Serialization;
using JaltaVan.Messaging;
using JaltaVan.Messaging.Messages;

namespace IPC.Messages.InstallDriver
{
	[Serializable]
	[DataContract]
	public class RequestInstallWintunIpcMessage : Message
	{
		public RequestInstallWintunIpcMessage()
		{
		}

		protected RequestInstallWintunIpcMessage(SerializationInfo info, StreamingContext context)
		{
		}

		protected override void Serialize(SerializationInfo info, StreamingContext context)
		{
		}
	}
}
