/*
 * Carries one RealiveProcessInfo under the TwitterSearchModifyProcess order type.
 */
using System;
using DalvoDex.overlay.data;

namespace DalvoDex.overlay.message
{
	[Serializable]
	public class TwitterSearchModifyMessage : RealiveMessage
	{
		public RealiveProcessInfo processInfo { get; set; }

		public TwitterSearchModifyMessage()
		{
			this.orderType = RealiveMessageEnum.TwitterSearchModifyProcess;
		}
	}
}
