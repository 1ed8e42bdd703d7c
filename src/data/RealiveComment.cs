using System;
using System.Drawing;
using System.Windows.Forms;

namespace DalvoDex.overlay.data
{
	/// <summary>
	/// What every comment shares: the NG mark and the one Graphics object used to measure text.
	/// The workers dispose graphicsObj and set it to null at the end of a run; init() makes a new
	/// one when it is null.
	/// </summary>
	public class RealiveCommentBase
	{
		public static Graphics graphicsObj;

		public bool NGFlag;
	}

	/// <summary>
	/// One comment on the overlay. A subclass fills the text, dates and command; init() turns the
	/// command and the options into font, colour and place, and measures the text.
	/// </summary>
	public class RealiveComment : RealiveCommentBase
	{
		public const string SIZE_SMALL = "small";
		public const string SIZE_NORMAL = "medium";
		public const string SIZE_LARGE = "big";

		/// <summary>
		/// Colour names of the settings dialog, in its order.
		/// </summary>
		public static readonly string[] colorNames = {
			"white", "red", "pink", "orange", "yellow", "green", "cyan", "blue", "purple", "black" };
		private static readonly Color[] colors = {
			Color.FromArgb( 255, 255, 255 ), Color.FromArgb( 255, 0, 0 ), Color.FromArgb( 255, 128, 128 ),
			Color.FromArgb( 255, 192, 0 ), Color.FromArgb( 255, 255, 0 ), Color.FromArgb( 0, 255, 0 ),
			Color.FromArgb( 0, 255, 255 ), Color.FromArgb( 0, 0, 255 ), Color.FromArgb( 192, 0, 255 ),
			Color.FromArgb( 0, 0, 0 ) };

		public string Text = "";
		public Font Font;
		public Color ForeColor = Color.White;
		public int Left;
		public int Top;
		public int Width;
		public int Height;

		public CommentViewMode viewMode = CommentViewMode.Scroll;
		public bool viewFlag = true;
		public bool isInit;
		public bool viewTopShift;
		public DateTime viewStartTime;

		/// <summary>Time of the post.</summary>
		public DateTime commentDate;
		/// <summary>Time this comment was received here.</summary>
		public DateTime createDate = DateTime.Now;
		public string commentDateStr = "";
		public string comment = "";
		public int commentNo;
		public string userId = "";

		/// <summary>Space separated commands: place (ue, shita, naka), size (big, medium, small), colour.</summary>
		public string command = "";

		protected OptionInfo optionInfo;
		protected Control control;

		public RealiveComment( OptionInfo optionInfo, Control control )
		{
			this.optionInfo = optionInfo;
			this.control = control;
		}

		/// <summary>
		/// Colour of a dialog colour name; white when the name is unknown.
		/// </summary>
		private static bool getColor( string name, out Color color )
		{
			int i = Array.IndexOf( colorNames, ( name ?? "" ).Trim().ToLowerInvariant() );
			color = i >= 0 ? colors[i] : colors[0];
			return i >= 0;
		}

		/// <summary>
		/// Runs on the form's thread.
		/// </summary>
		public virtual void init()
		{
			Color color;
			getColor( optionInfo.commentColor, out color );
			viewMode = CommentViewMode.Scroll;
			string sizeName = SIZE_NORMAL;

			foreach ( string word in ( command ?? "" ).Split( new char[] { ' ', '\u3000' }, StringSplitOptions.RemoveEmptyEntries ) ) {
				string cmd = word.ToLowerInvariant();
				Color c;
				if ( cmd == "ue" ) {
					viewMode = CommentViewMode.Top;
				}
				else if ( cmd == "shita" ) {
					viewMode = CommentViewMode.Bottom;
				}
				else if ( cmd == "naka" ) {
					viewMode = CommentViewMode.Scroll;
				}
				else if ( cmd == SIZE_LARGE || cmd == SIZE_SMALL || cmd == SIZE_NORMAL ) {
					sizeName = cmd;
				}
				else if ( getColor( cmd, out c ) ) {
					color = c;
				}
			}

			string fontName;
			decimal size;
			if ( sizeName == SIZE_LARGE ) {
				fontName = optionInfo.largeFont;
				size = optionInfo.largeSize;
			}
			else if ( sizeName == SIZE_SMALL ) {
				fontName = optionInfo.smallFont;
				size = optionInfo.smallSize;
			}
			else {
				fontName = optionInfo.normalFont;
				size = optionInfo.normalSize;
			}
			if ( size <= 0 ) {
				size = 8;
			}

			ForeColor = color;
			Font = new Font( string.IsNullOrEmpty( fontName ) ? FontFamily.GenericSansSerif.Name : fontName, (float)size, FontStyle.Bold );

			if ( graphicsObj == null ) {
				if ( control != null ) {
					graphicsObj = control.CreateGraphics();
				}
				else {
					graphicsObj = Graphics.FromImage( new Bitmap( 1, 1 ) );
				}
			}
			SizeF textSize = graphicsObj.MeasureString( Text == "" ? " " : Text, Font );
			Width = (int)Math.Ceiling( textSize.Width );
			Height = (int)Math.Ceiling( textSize.Height );

			// A scrolling comment starts just right of the form until the worker places it.
			if ( control != null && viewMode == CommentViewMode.Scroll ) {
				Left = control.Width;
			}

			isInit = true;
		}

		/// <summary>
		/// Puts this comment as the first row of the page's "dalvodex-contents" element.
		/// </summary>
		public virtual void addCommentHtml( HtmlDocument doc )
		{
			HtmlElement contents = doc.GetElementById( "dalvodex-contents" );
			if ( contents == null ) {
				return;
			}

			HtmlElement row = doc.CreateElement( "div" );
			row.SetAttribute( "className", "comment" );

			HtmlElement head = doc.CreateElement( "div" );
			head.SetAttribute( "className", "head" );
			head.InnerText = commentNo + " " + commentDateStr + " " + userId;
			row.AppendChild( head );

			HtmlElement body = doc.CreateElement( "div" );
			body.SetAttribute( "className", "body" );
			body.InnerText = comment;
			row.AppendChild( body );

			contents.InsertAdjacentElement( HtmlElementInsertionOrientation.AfterBegin, row );
		}
	}
}
