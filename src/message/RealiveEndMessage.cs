/*
 * Carries only a TCP port number, tagged RealiveEnd.
 */
using System;

namespace DalvoDex.overlay.message
{
	[Serializable]
	public class RealiveEndMessage : RealiveMessage
	{
		public int tcpPort { get; set; }

		public RealiveEndMessage()
		{
			this.orderType = RealiveMessageEnum.RealiveEnd;
		}
	}
}
