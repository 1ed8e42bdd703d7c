/*
 * Message of type twitterSearchProcessInfo carrying one RealiveProcessInfo, whose NonSerialized
 * process and worker fields are left out by formatter serialization.
 */
using System;
using DalvoDex.overlay.data;
using System.Net.Sockets;

namespace DalvoDex.overlay.message
{
	[Serializable]
	public class TwitterSearchProcessInfoMessage : RealiveMessage
	{
		public RealiveProcessInfo processInfo { get; set; }

		public TwitterSearchProcessInfoMessage()
			: base()
		{
			this.orderType = RealiveMessageEnum.twitterSearchProcessInfo;
		}
	}
}
