/*
 * Start-type message telling a helper which session to run. It carries the history entry and its
 * Id, the watched application's process Id and main window handle, and the helper's port. The
 * second constructor reads these from a RealiveProcessInfo and needs its appInfo, lockOnInfo and
 * LockOnProcess to be non-null.
 */
using System;
using DalvoDex.overlay.data;

namespace DalvoDex.overlay.message 
{
	[Serializable]
	public class RealiveStartMessage : RealiveMessage
	{
		public string historyId { get; set; }

		public RealiveHistory realiveHistory { get; set; }

		public int appProcessId { get; set; }

		public IntPtr appMainWindowHandle { get; set; }

		public int twitterProcessId { get; set; }

		public int tcpPort { get; set; }

		public IniFileInfo iniFileInfo { get; set; }

		public RealiveStartMessage()
			: base()
		{
			this.orderType = RealiveMessageEnum.start;
		}

		public RealiveStartMessage(RealiveProcessInfo realiveProcessInfo)
			: base()
		{
			RealiveHistory realiveHistory = realiveProcessInfo.realiveHistory; 
			this.orderType = RealiveMessageEnum.start;
			appProcessId = realiveHistory.realiveInfo.appInfo.lockOnInfo.LockOnProcess.Id;
			appMainWindowHandle = realiveHistory.realiveInfo.appInfo.lockOnInfo.LockOnProcess.MainWindowHandle;

			historyId = realiveHistory.historyId;

			this.realiveHistory = realiveHistory;
			this.tcpPort = realiveProcessInfo.tcpPort;
		}
	}
}
