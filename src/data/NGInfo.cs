/*
 * One NG rule for hiding comments; clone gives a shallow copy of its four values.
 */
using System;

namespace DalvoDex.overlay.data
{
	[Serializable]
	public class NGInfo
	{
		public NGInfoType ngType { get; set; }
		public string text { get; set; }
		public bool isRegExp { get; set; }
		public bool isPenultyOut { get; set; }

		public NGInfo clone()
		{
			return (NGInfo)MemberwiseClone();
		}
	}
}
