/*
 * Starts, finds and shuts down the sessions and their helper processes. Each start adds a
 * RealiveProcessInfo to processList, and helper launches take TCP ports from a counter that begins
 * at the ini file's start port and only goes up. Sessions are looked up by history reference, info
 * Id or port. Closing ends data workers and closes the watched application unless another session
 * watches the same process. allEnd sends each helper an end message over TCP and kills helpers
 * that outlast a timeout.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using DalvoDex.overlay.message;
using DalvoDex.overlay.utils;
using DalvoDex.overlay.core;
using DalvoDex.overlay.lib.data;
using System.Windows.Forms;
using DalvoDex.share.advertise;

namespace DalvoDex.overlay.data 
{
	public class RealiveProcessList
	{
		public List<RealiveProcessInfo> processList { get; set; }

		private const string REALIVE_ENGINE = "tcoverlay_engine.exe";
		private const string HISTORY_ENGINE = "recordplay_engine.exe";
		private const string SERVICE_NAME_BASE = "realiveservice";
		/// <summary>
		/// Holds the next port to hand out. It is incremented on each helper launch and not reused
		/// by this list.
		/// </summary>
		private int maxTcpPort;
		private IniFileInfo iniFileInfo;

		public AdsenseWorker adsenseWorker { get; set; }

		public RealiveProcessList(IniFileInfo iniFileInfo)
		{
			processList = new List<RealiveProcessInfo>();
			this.iniFileInfo = iniFileInfo;
			maxTcpPort = iniFileInfo.startRealivePort;
		}

		/// <summary>
		/// The entry is added to processList before before() runs, so it stays listed even when
		/// null is returned.
		/// </summary>
		public RealiveProcessInfo startRealiveProcess(RealiveHistory realiveHistory) 
		{
			RealiveProcessInfo realiveProcessInfo = new RealiveProcessInfo(realiveHistory);
			realiveProcessInfo.procType = RealiveProcessTypeEnum.realive;
			processList.Add(realiveProcessInfo);

			realiveProcessInfo.realiveDataWorker = RealiveDataWorker.CreateWorker(realiveProcessInfo);
			realiveProcessInfo.realiveDataWorker.adsenseWorker = adsenseWorker;

			if (!realiveProcessInfo.realiveDataWorker.before())
			{
				return null;
			}

			// Only CaptureBMPOnly mode launches the engine. Other modes run on the data worker
			// alone, and tcpPort keeps its default of 0.
			if (realiveHistory.realiveInfo.realiveRunMode == RealiveRunMode.CaptureBMPOnly)
			{
				string cmd = TenUtils.getStartupPath() + @"\" + REALIVE_ENGINE;
				
				// The arguments are the helper's own port, then the main port.
				string arg = maxTcpPort + " " + iniFileInfo.mainTcpPort;
				realiveProcessInfo.tcpPort = maxTcpPort++;

				Process p = TransUtils.GetApplicationProcess(cmd, arg);
				if (p == null) return null;

				realiveProcessInfo.realiveProcess = p;
			}

			realiveProcessInfo.runStatus = RealiveRunStatus.start;

			realiveProcessInfo.realiveDataWorker.doStart();

			return realiveProcessInfo;
		}

		/// <summary>
		/// Always launches the playback engine, with no data worker attached. The status is set to
		/// start before the launch, and null is returned if the launch fails.
		/// </summary>
		public RealiveProcessInfo startHistoryProcess(RealiveHistory realiveHistory) 
		{
			RealiveProcessInfo realiveProcessInfo = new RealiveProcessInfo(realiveHistory);
			realiveProcessInfo.procType = RealiveProcessTypeEnum.history;
			processList.Add(realiveProcessInfo);

			string cmd = TenUtils.getStartupPath() + @"\" + HISTORY_ENGINE;
			int newPort = maxTcpPort++;
			string arg = newPort + " " + iniFileInfo.mainTcpPort;

			realiveProcessInfo.runStatus = RealiveRunStatus.start;
			realiveProcessInfo.tcpPort = newPort;

			Process p = TransUtils.GetApplicationProcess(cmd, arg);
			if (p == null) return null;

			realiveProcessInfo.realiveProcess = p;

			return realiveProcessInfo;
		}

		public RealiveProcessInfo getRealiveProcessInfo(RealiveHistory realiveHistory)
		{
			RealiveProcessInfo retrealiveProcessInfo = null;

			foreach (RealiveProcessInfo realiveProcessInfo in processList)
			{
				if (realiveProcessInfo.realiveHistory == realiveHistory)
				{
					retrealiveProcessInfo = realiveProcessInfo;
					break;
				}
			}

			return retrealiveProcessInfo;
		}

		/// <summary>
		/// Matches by Id text and skips entries whose Id is null. The first match wins.
		/// </summary>
		public RealiveProcessInfo getRealiveProcessInfo(RealiveInfo realiveInfo)
		{
			RealiveProcessInfo retrealiveProcessInfo = null;

			foreach (RealiveProcessInfo realiveProcessInfo in processList)
			{
				if (realiveProcessInfo.realiveHistory.realiveInfo.Id != null &&
					realiveProcessInfo.realiveHistory.realiveInfo.Id.Equals(realiveInfo.Id))
				{
					retrealiveProcessInfo = realiveProcessInfo;
					break;
				}
			}

			return retrealiveProcessInfo;
		}

		public RealiveProcessInfo getRealiveProcessInfo(int tcpPort)
		{
			RealiveProcessInfo retrealiveProcessInfo = null;

			foreach (RealiveProcessInfo realiveProcessInfo in processList)
			{
				if (realiveProcessInfo.tcpPort == tcpPort)
				{
					retrealiveProcessInfo = realiveProcessInfo;
					break;
				}
			}

			return retrealiveProcessInfo;
		}

		/// <summary>
		/// A session with no watched process is simply removed. Otherwise the watched application's
		/// main window gets a close request unless another session with a different historyId
		/// watches the same process Id. The Process object is released either way, then this
		/// session's worker is ended and its entry removed.
		/// </summary>
		public void closeRealiveProcess(RealiveHistory realiveHistory)
		{
			if (realiveHistory.realiveInfo.appInfo == null)
			{
				removeProcess(realiveHistory);
				return;
			}

			if (realiveHistory.realiveInfo.appInfo.lockOnInfo == null ||
				realiveHistory.realiveInfo.appInfo.lockOnInfo.LockOnProcess == null)
			{
				removeProcess(realiveHistory);
				return;
			}

			RealiveProcessInfo findRealiveProcessInfo = null;
			bool bKeepMainWindow = false;
			foreach (RealiveProcessInfo realiveProcessInfo in processList)
			{
				if (!realiveProcessInfo.realiveHistory.historyId.Equals(realiveHistory.historyId))
                {
					ApplicationInfo appInfo = realiveProcessInfo.realiveHistory.realiveInfo.appInfo;
					LockOnInfo lockOnInfo = appInfo != null ? appInfo.lockOnInfo : null;
                    if (lockOnInfo != null && lockOnInfo.LockOnProcess != null)
                    {
						if (realiveHistory.realiveInfo.appInfo.lockOnInfo.LockOnProcess.Id == lockOnInfo.LockOnProcess.Id)
                        {
							bKeepMainWindow = true;
                        }
                    }
                }
				else
				{
					findRealiveProcessInfo = realiveProcessInfo;
				}
			}

			if (realiveHistory.realiveInfo.appInfo.lockOnInfo != null)
			{
				if (realiveHistory.realiveInfo.appInfo.lockOnInfo.LockOnProcess != null)
				{
					// Errors while closing the watched process are ignored, so the entry is still
					// removed.
					try
					{
						if (!bKeepMainWindow)
						{
							realiveHistory.realiveInfo.appInfo.lockOnInfo.LockOnProcess.CloseMainWindow();
						}
						realiveHistory.realiveInfo.appInfo.lockOnInfo.LockOnProcess.Close();
						realiveHistory.realiveInfo.appInfo.lockOnInfo.LockOnProcess.Dispose();
						realiveHistory.realiveInfo.appInfo.lockOnInfo.LockOnProcess = null;
					}
					catch { }
				}
			}
			if (findRealiveProcessInfo != null)
			{
				if (findRealiveProcessInfo.realiveDataWorker != null)
				{
					findRealiveProcessInfo.realiveDataWorker.doEnd();
				}
				processList.Remove(findRealiveProcessInfo);
			}
		}

		/// <summary>
		/// Sends an end message to each live helper, then pumps messages until processList is
		/// empty. Once the timeout passes, the remaining helpers are killed and their entries
		/// closed.
		/// </summary>
		public void allEnd()
		{
			for (int i = 0; i < processList.Count; i++)
			{
				RealiveProcessInfo realiveProcessInfo = processList[i];
				// Sessions with no helper process, or whose helper already exited, are dropped
				// straight away; the index is stepped back because the list shrank.
				if (realiveProcessInfo.realiveProcess == null || realiveProcessInfo.realiveProcess.HasExited)
				{
					processList.Remove(realiveProcessInfo);
					if (realiveProcessInfo.realiveDataWorker != null)
					{
						realiveProcessInfo.realiveDataWorker.doEnd();
					}
					i--;
					continue;
				}

				RealiveEndMessage realiveEndMessage = new RealiveEndMessage();
				realiveEndMessage.sendTcp(realiveProcessInfo.tcpPort);
			}

			DateTime waitStart = System.DateTime.Now;
			// Example: three entries left after the first pass give a 20-second timeout.
			int waitSeconds = 5 + (processList.Count * 5);
			while (processList.Count > 0)
			{
				DateTime now = System.DateTime.Now;
				TimeSpan elapsed = now - waitStart;
				if (elapsed.TotalSeconds >= waitSeconds)
				{
					for (int i = 0; i < processList.Count; i++)
					{
						RealiveProcessInfo realiveProcessInfo = processList[i];
						// A helper that is missing or has exited meanwhile cannot be killed; its entry
						// is still closed.
						try
						{
							realiveProcessInfo.realiveProcess.Kill();
						}
						catch { }
						closeRealiveProcess(realiveProcessInfo.realiveHistory);
					}
				}
				Application.DoEvents();
			}
		}

		public void sendOptionInfo(OptionInfo optionInfo)
		{
			foreach (RealiveProcessInfo realiveProcessInfo in processList)
			{
				// A session with no helper process has no port to tell.
				if (realiveProcessInfo.realiveProcess == null)
				{
					continue;
				}
				OptionModifyMessage optionModifyMessage = new OptionModifyMessage();
				optionModifyMessage.optionInfo = optionInfo;
				optionModifyMessage.sendTcp(realiveProcessInfo.tcpPort);
			}
		}

		/// <summary>
		/// Ends the worker, resets the status and removes the entry found by history reference. It
		/// does nothing if there is no such entry.
		/// </summary>
		private void removeProcess(RealiveHistory realiveHistory)
		{
			RealiveProcessInfo realiveProcessInfo = getRealiveProcessInfo(realiveHistory);
			if (realiveProcessInfo != null)
			{
				if (realiveProcessInfo.realiveDataWorker != null)
				{
					realiveProcessInfo.realiveDataWorker.doEnd();
				}
				realiveProcessInfo.runStatus = RealiveRunStatus.none;
				processList.Remove(realiveProcessInfo);
			}
		}
	}
}
