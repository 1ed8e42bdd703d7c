using System;

namespace DalvoDex.overlay.data
{
	/// <summary>
	/// Media of a session. NichanNamakakiko, NicoLive and Twitter have workers here; the others
	/// are named by shared switches and keep values of their own.
	/// </summary>
	[Serializable]
	public enum LiveMediaEnum
	{
		NichanNamakakiko = 0, _2ch = NichanNamakakiko,
		NicoLive = 1, NICOLIVE = NicoLive,
		Twitter = 2,
		YOUTUBE = 3, HIBIKI = 4, TWITTER_STREAM = 5, USTREAM = 6
	}

	[Serializable]
	public enum CommentViewMode
	{
		Scroll = 0, right2left = Scroll,
		Top = 1, topShift = Top,
		Bottom = 2, bottomShift = Bottom
	}

	[Serializable]
	public enum NGInfoType
	{
		ID = 0, id = ID, USER = ID,
		COMMENT = 1, comment = COMMENT, CM = COMMENT
	}

	/// <summary>
	/// In the order of the settings dialog's combo box.
	/// </summary>
	[Serializable]
	public enum AutoThreadSelectMode
	{
		NOT_AUTO_SELECT = 0, manual = NOT_AUTO_SELECT, WINDOWS = NOT_AUTO_SELECT,
		NEW_CREATE_SELECT = 1, latest_alive = NEW_CREATE_SELECT,
		MIDDLE_CREATE_SELECT = 2, oldest_alive = MIDDLE_CREATE_SELECT,
		MAX_RES_SELECT = 3, top_response = MAX_RES_SELECT,
		MIN_RES_SELECT = 4, min_response = MIN_RES_SELECT
	}

	/// <summary>
	/// WINDOWS and its aliases are a live session shown in the engine's window.
	/// </summary>
	[Serializable]
	public enum RealiveRunMode
	{
		WINDOWS = 0, NORMAL = WINDOWS, StandardAlone = WINDOWS, CaptureBMPOnly = WINDOWS, realive = WINDOWS,
		TCENGINE = 1,
		history = 2
	}

	[Serializable]
	public enum LiveChartViewEnum { realtime = 0, all = 1 }
}
