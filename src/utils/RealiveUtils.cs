/*
 * Chooses the next board thread from a thread list. A single pass keeps the best candidate so far
 * and returns it as a new ThreadInfo built from that list entry.
 */
using System;
using System.Collections.Generic;
using DalvoDex.overlay.data;
using Quarivex.lib.lib2ch;

namespace DalvoDex.overlay.utils
{
	public static class RealiveUtils
	{
		/// <summary>
		/// Picks the next thread by the board's auto-select mode, passing over full threads (but
		/// on Nicovip) and the current one; null when none is left.
		/// </summary>
		public static ThreadInfo threadAutoSelect(RealiveHistory realiveHistory, ThreadInfo current, List<ThreadListInfo> threadList)
		{
			LiveMediaInfo liveMedia = realiveHistory.realiveInfo.liveMedia;
			AutoThreadSelectMode mode = realiveHistory.optionInfo.option2ch(liveMedia.boardType).autoThreadSelectMode;
			if (threadList == null) return null;

			ThreadListInfo selectThread = null;
			foreach (ThreadListInfo info in threadList)
			{
				// A count at or above ThreadInfo.maxArticle marks a full thread; on Nicovip boards
				// full threads stay candidates.
				if (liveMedia.boardType != Board2chType.Nicovip && info.count >= ThreadInfo.maxArticle) continue;
				if (current != null && current.datFile.Equals(info.datFile)) continue;
				// Strict comparisons mean ties keep the earlier entry: with MAX_RES_SELECT and
				// counts 500, 800 and 800, the first 800 wins. MIDDLE_CREATE_SELECT keeps the
				// oldest creation date, and any other mode keeps the first candidate.
				if (selectThread == null
					|| (mode == AutoThreadSelectMode.NEW_CREATE_SELECT && selectThread.createDate < info.createDate)
					|| (mode == AutoThreadSelectMode.MIDDLE_CREATE_SELECT && selectThread.createDate > info.createDate)
					|| (mode == AutoThreadSelectMode.MAX_RES_SELECT && selectThread.count < info.count)
					|| (mode == AutoThreadSelectMode.MIN_RES_SELECT && selectThread.count > info.count))
				{
					selectThread = info;
				}
			}
			return selectThread == null ? null : new ThreadInfo(selectThread);
		}
	}
}
