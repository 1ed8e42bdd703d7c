/*
 * Tagged ReceiveComment, it has slots for every medium: board articles with a datOut flag, live
 * comments with their channel info, and a tweet search result.
 */
using System;
using System.Collections.Generic;
using Quarivex.lib.lib2ch;
using Quarivex.lib.twitter;
using DalvoDex.overlay.NicoLiveAPI;

namespace DalvoDex.overlay.message
{
	[Serializable]
	public class ReceiveCommentMessage : RealiveMessage
	{
		public List<ArticleInfo> articleList { get; set; }

		public bool datOut { get; set; }

		public List<NicoLiveComment> nicoCommentList { get; set; }

		public NicoChannelInfo channelInfo { get; set; }

		public TwitterStatusResult statusResult { get; set; }

		public ReceiveCommentMessage()
		{
			this.orderType = RealiveMessageEnum.ReceiveComment;
		}
	}
}
