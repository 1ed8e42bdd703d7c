/*
 * Carries a complete OptionInfo, tagged TwitterSearchOptionModify rather than OptionModify.
 */
using System;
using DalvoDex.overlay.data;

namespace DalvoDex.overlay.message
{
	[Serializable]
	public class TwitterSearchOptionMessage : RealiveMessage
	{
		public OptionInfo optionInfo { get; set; }

		public TwitterSearchOptionMessage()
		{
			this.orderType = RealiveMessageEnum.TwitterSearchOptionModify;
		}
	}
}
