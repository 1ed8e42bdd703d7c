/*
 * Carries an error text and a TCP port number, tagged Error.
 */
using System;

namespace DalvoDex.overlay.message
{
	[Serializable]
	public class RealiveErrorMessage : RealiveMessage
	{
		public int tcpPort { get; set; }

		public string message { get; set; }

		public RealiveErrorMessage()
		{
			this.orderType = RealiveMessageEnum.Error;
		}
	}
}
