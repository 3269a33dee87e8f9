/*
 * A data-free message whose constructors and Serialize do nothing, so only its type carries
 * meaning to the receiver.
 */
using System;
using System.Runtime.Serialization;
using JaltaVan.Messaging.Messages;

namespace IPC.Messages.Connections
{
	[Serializable]
	[DataContract]
	public class PublishConnectionStateRequestIpcMessage : Message
	{
		public PublishConnectionStateRequestIpcMessage()
		{ }
		#region Serialization

		protected PublishConnectionStateRequestIpcMessage(SerializationInfo info, StreamingContext context)
		{ }

		protected override void Serialize(SerializationInfo info, StreamingContext context)
		{ }

		#endregion
	}
}
