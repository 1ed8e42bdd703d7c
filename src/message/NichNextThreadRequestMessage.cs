/*
 * A message with no data beyond its NextThreadRequest order type.
 */
using System;

namespace DalvoDex.overlay.message
{
	[Serializable]
	public class NichNextThreadRequestMessage : RealiveMessage
	{

		public NichNextThreadRequestMessage()
		{
			this.orderType = RealiveMessageEnum.NextThreadRequest;
		}
	}
}
