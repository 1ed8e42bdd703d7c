/*
 * Carries a complete OptionInfo under the OptionModify order type, with no partial changes.
 */
using System;
using DalvoDex.overlay.data;

namespace DalvoDex.overlay.message
{
	[Serializable]
	public class OptionModifyMessage : RealiveMessage
	{
		public OptionInfo optionInfo { get; set; }

		public OptionModifyMessage()
		{
			this.orderType = RealiveMessageEnum.OptionModify;
		}
	}
}
