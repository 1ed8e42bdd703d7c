/*
 * Holds the display and media options and keeps them in option.xml through XmlSerializer, nested
 * option classes becoming child elements. RealiveComment.init reads the font, size and colour
 * fields, NichComment the AA fields and PenaltyOutList PenaltyOutCount; each board family has its
 * own Option2chInfo, chosen by option2ch.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using Quarivex.lib.lib2ch;

namespace DalvoDex.overlay.data
{
	/// <summary>
	/// Display and media options. Read from option.xml beside the exe; missing file gives the
	/// defaults.
	/// </summary>
	[Serializable]
	public class OptionInfo
	{
		public const string FILE_NAME = "option.xml";

		public string smallFont = System.Drawing.SystemFonts.DefaultFont.FontFamily.Name;
		public decimal smallSize = 18;
		public string normalFont = System.Drawing.SystemFonts.DefaultFont.FontFamily.Name;
		public decimal normalSize = 28;
		public string largeFont = System.Drawing.SystemFonts.DefaultFont.FontFamily.Name;
		public decimal largeSize = 40;
		public double commentSpeed = 100;
		public string commentColor = "white";
		public bool commentShadow = true;
		public double upDownViewTime = 3;

		public RealiveOption realive = new RealiveOption();
		public Option2chInfo option2chnet = new Option2chInfo();
		public Option2chInfo optionOpen2ch = new Option2chInfo();
		public Option2chInfo option2chsc = new Option2chInfo();
		public TwitterOption twitter = new TwitterOption();
		public NicoOption optionNico = new NicoOption();
		public GraphViewOption graphViewOption = new GraphViewOption();

		/// <summary>
		/// OPEN2CH and N2CH have their own settings; every other board type, Nicovip included,
		/// shares option2chnet.
		/// </summary>
		public Option2chInfo option2ch(Board2chType boardType)
		{
			switch (boardType)
			{
				case Board2chType.OPEN2CH:
					return optionOpen2ch;
				case Board2chType.N2CH:
					return option2chsc;
				default:
					return option2chnet;
			}
		}

		/// <summary>
		/// XmlSerializer runs the parameterless constructor first, so elements missing from the
		/// file keep the defaults above; XML that does not fit this type makes Deserialize throw
		/// InvalidOperationException, which is not caught here.
		/// </summary>
		public static OptionInfo load(string path)
		{
			if (!File.Exists(path)) return new OptionInfo();
			using (StreamReader reader = new StreamReader(path))
			{
				return (OptionInfo)new XmlSerializer(typeof(OptionInfo)).Deserialize(reader);
			}
		}

		/// <summary>
		/// Writes the options in the form that load reads.
		/// </summary>
		public void save(string path)
		{
			// StreamWriter overwrites any existing file, and every public field is written, so a
			// new public field appears in the file on the next save.
			using (StreamWriter writer = new StreamWriter(path))
			{
				new XmlSerializer(typeof(OptionInfo)).Serialize(writer, this);
			}
		}
	}

	[Serializable]
	public class RealiveOption
	{
		public string LiveCommentPath = "log";
		public int LiveCommentFileSize = 1024;
		public int CommentListboxLimit = 500;
		public bool NotVisibleAAFlag = true;
		/// <summary>
		/// NichComment.isAA counts each occurrence of these characters, repeats included; with
		/// LeastAACharCount 10, a post with ten of them is hidden when NotVisibleAAFlag is set.
		/// </summary>
		public string AAChars = "─│┌┐┘└├┬┤┴┼━┃＿￣／＼∧∨";
		public int LeastAACharCount = 10;
		/// <summary>
		/// Comments one poster may send in one pass before being put out (0: no limit).
		/// </summary>
		public int PenaltyOutCount = 10;
	}

	[Serializable]
	public class Option2chInfo
	{
		public int TimeLineInterval = 5000;
		public int TimeLineRange = 2000;
		public int nextListViewPos = 950;
		/// <summary>
		/// Read by RealiveUtils.threadAutoSelect through option2ch to pick the next thread.
		/// </summary>
		public AutoThreadSelectMode autoThreadSelectMode = AutoThreadSelectMode.NEW_CREATE_SELECT;
	}

	[Serializable]
	public class TwitterOption
	{
		public int TimeLineInterval = 10000;
		public int TimeLineRange = 5000;
		public bool isMyTwitter = false;
		public string consumerKey;
		public string consumerSecret;
		public string accessToken;
		public string accessTokenSecret;
	}

	[Serializable]
	public class NicoOption
	{
		public string loginMailAddress;
		public string loginPassword;
	}

	[Serializable]
	public class GraphViewOption
	{
		public string commentGraphColor = "blue";
		public bool isTimeLine = true;
		public string timeLineColor = "red";
		public bool isSumGraph = true;
		public string sumGraphColor = "green";
		public LiveChartViewEnum chartViewMode = LiveChartViewEnum.realtime;
		public int liveGraphViewRange = 10;
		public decimal graphViewInterval = 1;
	}
}
