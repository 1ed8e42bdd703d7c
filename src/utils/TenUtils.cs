using System;
using System.IO;
using System.Reflection;

namespace DalvoDex.overlay.utils
{
	public class TenUtils
	{
		/// <summary>
		/// Folder of the running exe, without a trailing separator.
		/// </summary>
		public static string getStartupPath()
		{
			return Path.GetDirectoryName( Path.GetFullPath( Assembly.GetEntryAssembly() != null
				? Assembly.GetEntryAssembly().Location : Assembly.GetExecutingAssembly().Location ) );
		}

		/// <summary>
		/// Folder of dalvodex.html (beside the exes), with a trailing separator; callers add the
		/// file name.
		/// </summary>
		public static string getHtmlPath()
		{
			return getStartupPath() + Path.DirectorySeparatorChar;
		}
	}
}
