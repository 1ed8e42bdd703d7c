/*
 * Passes an array of argument strings under the CommandLine order type.
 */
using System;

namespace DalvoDex.overlay.message
{
	[Serializable]
	public class RealiveCommandLineMessage : RealiveMessage
	{
		public string[] args { get; set; }

		public RealiveCommandLineMessage()
		{
			this.orderType = RealiveMessageEnum.CommandLine;
		}
	}
}
