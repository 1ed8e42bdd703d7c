/*
 * An empty message, identified only by its AppResponse order type.
 */
using System;

namespace DalvoDex.overlay.message
{
	[Serializable]
	public class RealiveAppResponseMessage : RealiveMessage
	{

		public RealiveAppResponseMessage()
		{
			this.orderType = RealiveMessageEnum.AppResponse;
		}
	}
}
