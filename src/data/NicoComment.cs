using System;
using DalvoDex.overlay;
using DalvoDex.overlay.NicoLiveAPI;

namespace DalvoDex.overlay.data
{
	/// <summary>
	/// A comment of the live channel. Its mail commands ("184 red shita big") give place, colour
	/// and size.
	/// </summary>
	public class NicoComment : RealiveComment
	{
		public NicoLiveComment liveComment;

		public NicoComment( NicoLiveComment liveComment, NicoChannelInfo channelInfo, OptionInfo optionInfo, TransForm transForm )
			: base( optionInfo, transForm )
		{
			this.liveComment = liveComment;

			comment = liveComment.text ?? "";
			Text = comment.Replace( "\r", "" ).Replace( "\n", " " );
			command = liveComment.mail ?? "";
			commentNo = liveComment.no;
			userId = liveComment.userId ?? "";
			commentDate = liveComment.date;
			commentDateStr = liveComment.date.ToString( "HH:mm:ss" );
		}
	}
}
