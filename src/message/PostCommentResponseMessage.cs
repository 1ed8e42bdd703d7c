/*
 * Carries a numeric result code and a message text under the PostCommentResponse order type.
 */
using System;

namespace DalvoDex.overlay.message
{
	[Serializable]
	public class PostCommentResponseMessage : RealiveMessage
	{
		public int responseCode { get; set; }

		public string message { get; set; }

		public PostCommentResponseMessage()
		{
			this.orderType = RealiveMessageEnum.PostCommentResponse;
		}
	}
}
