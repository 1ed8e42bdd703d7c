// Stand-in for the maker's licence service: it always refuses, so what the licence unlocks
// (the graph options) stays disabled. No key exists for it.
using System;
using DalvoDex.overlay.data;

namespace DalvoDex.overlay.utils
{
	public static class ShareCodeUtils
	{
		public static bool isShareLevel3(OptionInfo optionInfo, DateTime orderStartDate)
		{
			return false;
		}
	}
}
