using System;
using System.Text.RegularExpressions;
using DalvoDex.overlay;
using Quarivex.lib.lib2ch;

namespace DalvoDex.overlay.data
{
	/// <summary>
	/// A post of a 2ch-style board. Its mail field is the command ("ue" top, "shita" bottom).
	/// </summary>
	public class NichComment : RealiveComment
	{
		public ArticleInfo articleInfo;
		/// <summary>Ticks added to the post time on boards whose clock runs behind.</summary>
		public long viewRevisionTime;

		public NichComment( ArticleInfo articleInfo, OptionInfo optionInfo, TransForm transForm )
			: base( optionInfo, transForm )
		{
			this.articleInfo = articleInfo;

			comment = articleInfo.message ?? "";
			Text = Regex.Replace( comment, @"\s+", " " ).Trim();
			command = articleInfo.mail ?? "";
			commentNo = articleInfo.no;
			userId = articleInfo.id ?? "";
			commentDate = articleInfo.date;
			commentDateStr = articleInfo.date.ToString( "HH:mm:ss" );

			if ( optionInfo.realive.NotVisibleAAFlag && isAA( comment, optionInfo.realive.AAChars, optionInfo.realive.LeastAACharCount ) ) {
				viewFlag = false;
			}
		}

		/// <summary>
		/// True when the text holds at least leastCount characters out of aaChars.
		/// </summary>
		public static bool isAA( string text, string aaChars, int leastCount )
		{
			if ( string.IsNullOrEmpty( text ) || string.IsNullOrEmpty( aaChars ) || leastCount <= 0 ) {
				return false;
			}
			int count = 0;
			foreach ( char c in text ) {
				if ( aaChars.IndexOf( c ) >= 0 && ++count >= leastCount ) {
					return true;
				}
			}
			return false;
		}
	}
}
