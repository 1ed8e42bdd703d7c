using System;
using System.Windows.Forms;
using Quarivex.lib.twitter;

namespace DalvoDex.overlay.data
{
	/// <summary>
	/// A post found by the tweet search. Tweets carry no command, so the options alone decide.
	/// </summary>
	public class TwitterComment : RealiveComment
	{
		public TwitterStatus status;

		public TwitterComment( TwitterStatus status, OptionInfo optionInfo, Control control )
			: base( optionInfo, control )
		{
			this.status = status;

			comment = status.Text ?? "";
			Text = comment.Replace( "\r", "" ).Replace( "\n", " " );
			userId = status.ScreenName ?? "";
			commentDate = status.CreateDate;
			commentDateStr = status.CreateDate.ToString( "HH:mm:ss" );
		}
	}
}
