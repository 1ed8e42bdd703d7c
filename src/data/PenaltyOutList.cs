using System;
using System.Collections.Generic;

namespace DalvoDex.overlay.data
{
	/// <summary>
	/// Puts out a poster who sends more than the options' PenaltyOutCount comments in one pass:
	/// an ID rule with isPenultyOut joins the session's NG list.
	/// </summary>
	public class PenaltyOutList
	{
		private RealiveHistory realiveHistory;
		private Dictionary<string, int> countTable = new Dictionary<string, int>();

		public PenaltyOutList(RealiveHistory realiveHistory)
		{
			this.realiveHistory = realiveHistory;
		}

		/// <summary>
		/// Counts the comment; true when its poster is out.
		/// </summary>
		public bool checkCommentNGCheck(RealiveComment comment)
		{
			string userId = comment.userId;
			int limit = realiveHistory.optionInfo.realive.PenaltyOutCount;
			if (string.IsNullOrEmpty(userId) || limit <= 0) return false;

			foreach (NGInfo ngInfo in realiveHistory.ngList.ToArray())
			{
				if (ngInfo.isPenultyOut && ngInfo.text == userId) return true;
			}

			int count;
			countTable.TryGetValue(userId, out count);
			countTable[userId] = ++count;
			if (count <= limit) return false;

			NGInfo outInfo = new NGInfo();
			outInfo.ngType = NGInfoType.ID;
			outInfo.text = userId;
			outInfo.isPenultyOut = true;
			realiveHistory.ngList.Add(outInfo);
			return true;
		}

		public void limitReset()
		{
			countTable.Clear();
		}
	}
}
