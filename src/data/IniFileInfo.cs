using System;
using System.IO;
using System.Reflection;
using DalvoDex.overlay.NicoLiveAPI;
using Quarivex.lib.twitter;

namespace DalvoDex.overlay.data
{
	/// <summary>
	/// Program settings, read from tcoverlay.ini beside the exe: one "key=value" a line, keys
	/// named as the fields below; a missing file or key keeps the default.
	/// </summary>
	[Serializable]
	public class IniFileInfo
	{
		public const string FILE_NAME = "tcoverlay.ini";

		public int mainTcpPort = 48100;
		public int startRealivePort = 48101;
		public string twitterApiUrl = TwitterLib.ApiBaseUrl;
		public string nicoLoginUrl = NicoLive.LoginUrl;
		public string nicoApiUrl = NicoLive.ApiBaseUrl;

		public static IniFileInfo load(string path)
		{
			IniFileInfo info = new IniFileInfo();
			if (!File.Exists(path)) return info;
			foreach (string line in File.ReadAllLines(path))
			{
				int pos = line.IndexOf('=');
				if (pos < 0 || line.TrimStart().StartsWith(";")) continue;
				FieldInfo field = typeof(IniFileInfo).GetField(line.Substring(0, pos).Trim());
				if (field == null) continue;
				field.SetValue(info, Convert.ChangeType(line.Substring(pos + 1).Trim(), field.FieldType));
			}
			return info;
		}
	}
}
