using System;
using System.Collections.Generic;

namespace DalvoDex.overlay.data
{
	/// <summary>
	/// One run of a session: its options, NG list and log files.
	/// </summary>
	[Serializable]
	public class RealiveHistory
	{
		public string historyId { get; set; }
		public RealiveInfo realiveInfo { get; set; }
		public OptionInfo optionInfo { get; set; }
		public CategoryInfo category { get; set; }
		public List<NGInfo> ngList { get; set; }
		public List<string> fileList { get; set; }
		public DateTime startDate { get; set; }
		public DateTime endDate { get; set; }
		public bool isRealive { get; set; }
		public bool isGraphOption { get; set; }

		public RealiveHistory()
		{
			ngList = new List<NGInfo>();
			fileList = new List<string>();
		}
	}
}
