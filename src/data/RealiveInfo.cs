/*
 * Describes one session as XmlSerializer writes it: the medium and board, thread or channel to
 * follow, the start and end schedule, and the application whose window the overlay tracks. The
 * constructors create liveMedia, scheduleInfo, appInfo and once, so a new instance has none of
 * them null. The XmlIgnore properties hold runtime links and are not written to the session file.
 */
using System;
using System.Xml.Serialization;
using Quarivex.lib.lib2ch;
using DalvoDex.overlay.lib.data;
using DalvoDex.overlay.NicoLiveAPI;

namespace DalvoDex.overlay.data
{
	/// <summary>
	/// One session: what to show, when, and over which application. A session file is this class
	/// serialized as XML.
	/// </summary>
	[Serializable]
	public class RealiveInfo
	{
		public string Id { get; set; }
		public string RealiveName { get; set; }
		public LiveMediaInfo liveMedia { get; set; }
		public RealiveScheduleInfo scheduleInfo { get; set; }
		public ApplicationInfo appInfo { get; set; }
		public RealiveRunMode realiveRunMode { get; set; }

		[XmlIgnore]
		public RealiveHistory realiveHistory { get; set; }

		public RealiveInfo()
		{
			liveMedia = new LiveMediaInfo();
			scheduleInfo = new RealiveScheduleInfo();
			appInfo = new ApplicationInfo();
		}
	}

	[Serializable]
	public class LiveMediaInfo
	{
		public LiveMediaEnum media { get; set; }
		public Board2chType boardType { get; set; }
		public Board2chInfo boardInfo { get; set; }
		public string thread { get; set; }
		public bool useRegExp { get; set; }
		public string HashTag { get; set; }
		public NicoChannelListInfo channelListInfo { get; set; }
	}

	[Serializable]
	public class RealiveScheduleInfo
	{
		public RealiveScheduleOnceInfo once { get; set; }

		public RealiveScheduleInfo()
		{
			once = new RealiveScheduleOnceInfo();
		}
	}

	[Serializable]
	public class RealiveScheduleOnceInfo
	{
		public bool liveDateFlag { get; set; }
		public DateTime liveDate { get; set; }
		public bool isEndDate { get; set; }
		public DateTime endDate { get; set; }
		public bool autoEndMode { get; set; }
	}

	/// <summary>
	/// The application to lock on to, and the overlay's offset from its window.
	/// </summary>
	[Serializable]
	public class ApplicationInfo
	{
		public string appPath { get; set; }
		public string appArgs { get; set; }
		/// <summary>
		/// TransUtils.setFormPosition adds these offsets to the window rectangle, and
		/// setDiffRectInfo fills them from the form's current bounds.
		/// </summary>
		public int diffLeft { get; set; }
		public int diffTop { get; set; }
		public int diffWidth { get; set; }
		public int diffHeight { get; set; }

		/// <summary>
		/// Null after a load; TransUtils then treats the window as not locked on and leaves the
		/// form where it is.
		/// </summary>
		[XmlIgnore]
		public LockOnInfo lockOnInfo { get; set; }
	}

	[Serializable]
	public class CategoryInfo
	{
		public string categoryName { get; set; }
	}
}
