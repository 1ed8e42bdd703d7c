/*
 * Checks comments from each medium against NG rules. The per-medium wrappers take the poster ID
 * and text out of a board article, live comment or tweet and pass them to ngCheck, one rule at a
 * time, through ngCheckList.
 */
using System;
using System.Text.RegularExpressions;
using DalvoDex.overlay.data;
using DalvoDex.overlay.NicoLiveAPI;
using Quarivex.lib.lib2ch;
using Quarivex.lib.twitter;

namespace DalvoDex.overlay.utils
{
	/// <summary>
	/// NG rules: an ID rule hides that poster's comments, a COMMENT rule hides comments that
	/// contain its text, or match it as a regular expression when isRegExp. True means hidden.
	/// </summary>
	public static class NGUtils
	{
		public static bool ngCheck2ch(RealiveHistory realiveHistory, ArticleInfo articleInfo)
		{
			return ngCheckList(realiveHistory, articleInfo.id, articleInfo.message);
		}

		public static bool ngCheckNicoJk(RealiveHistory realiveHistory, NicoLiveComment liveComment)
		{
			return ngCheckList(realiveHistory, liveComment.userId, liveComment.text);
		}

		public static bool ngCheckNicoJk(NicoLiveComment liveComment, NGInfo ngInfo)
		{
			return ngCheck(ngInfo, liveComment.userId, liveComment.text);
		}

		public static bool ngCheckTwitter(RealiveHistory realiveHistory, TwitterStatus status)
		{
			return ngCheckList(realiveHistory, status.ScreenName, status.Text);
		}

		private static bool ngCheckList(RealiveHistory realiveHistory, string userId, string text)
		{
			if (realiveHistory.ngList == null) return false;
			// ToArray iterates a copy, so the list can gain rules while this runs without breaking
			// the loop. The first matching rule ends the scan.
			foreach (NGInfo ngInfo in realiveHistory.ngList.ToArray())
			{
				if (ngCheck(ngInfo, userId, text)) return true;
			}
			return false;
		}

		public static bool ngCheck(NGInfo ngInfo, string userId, string text)
		{
			// An empty rule never matches, even as a regular expression.
			if (string.IsNullOrEmpty(ngInfo.text)) return false;
			string target = ngInfo.ngType == NGInfoType.ID ? userId : text;
			if (target == null) return false;
			if (ngInfo.isRegExp)
			{
				// The pattern is not anchored: the ID rule "ab" with isRegExp matches the ID
				// "xabx", while without isRegExp it needs the exact ID. A malformed pattern makes
				// IsMatch throw ArgumentException.
				return Regex.IsMatch(target, ngInfo.text);
			}
			return ngInfo.ngType == NGInfoType.ID ? target == ngInfo.text : target.Contains(ngInfo.text);
		}
	}
}
