/*
 * Asks for a comment to be posted, with its command, title and time, under PostCommentRequest;
 * tcpPort names the port the answer goes to.
 */
using System;

namespace DalvoDex.overlay.message
{
	[Serializable]
	public class PostCommentRequestMessage : RealiveMessage
	{
		/// <summary>
		/// The port the answer goes back to.
		/// </summary>
		public int tcpPort { get; set; }

		public string title { get; set; }

		public string command { get; set; }

		public string comment { get; set; }

		public long time { get; set; }

		public bool check184 { get; set; }

		public PostCommentRequestMessage()
		{
			this.orderType = RealiveMessageEnum.PostCommentRequest;
		}
	}
}
