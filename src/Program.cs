/*
 * Loads the ini and option files from the startup directory and points the client libraries at the
 * configured URLs. It then probes the main TCP port by binding it and releasing it at once. If
 * binding fails, another controller is taken to hold the port: the arguments, made into full
 * paths, are sent to it and this process ends. Otherwise the main form runs with the arguments.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using DalvoDex.overlay.data;
using DalvoDex.overlay.message;
using DalvoDex.overlay.utils;
using DalvoDex.overlay.view.form;
using DalvoDex.overlay.NicoLiveAPI;
using Quarivex.lib.twitter;

namespace DalvoDex.overlay
{
	/// <summary>
	/// tcoverlay.exe SESSION.xml: the controller. When another controller already holds the main
	/// port, the session is handed to it.
	/// </summary>
	static class Program
	{
		[STAThread]
		static void Main(string[] args)
		{
			IniFileInfo iniFileInfo = IniFileInfo.load(TenUtils.getStartupPath() + @"\" + IniFileInfo.FILE_NAME);
			OptionInfo optionInfo = OptionInfo.load(TenUtils.getStartupPath() + @"\" + OptionInfo.FILE_NAME);
			TwitterLib.ApiBaseUrl = iniFileInfo.twitterApiUrl;
			NicoLive.LoginUrl = iniFileInfo.nicoLoginUrl;
			NicoLive.ApiBaseUrl = iniFileInfo.nicoApiUrl;

			try
			{
				// Binds the first address that localhost resolves to; only whether binding
				// succeeds matters.
				TcpListener listener = new TcpListener(Dns.GetHostEntry("localhost").AddressList[0], iniFileInfo.mainTcpPort);
				listener.Start();
				listener.Stop();
			}
			catch (SocketException)
			{
				RealiveCommandLineMessage message = new RealiveCommandLineMessage();
				// Relative paths would otherwise be resolved against the other process's working
				// directory.
				message.args = Array.ConvertAll(args, arg => System.IO.Path.GetFullPath(arg));
				message.sendTcp(iniFileInfo.mainTcpPort);
				return;
			}

			Application.EnableVisualStyles();
			Application.Run(new RealiveMainForm(iniFileInfo, optionInfo, args));
		}
	}
}
