using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Xml.Serialization;
using DalvoDex.overlay.core;
using DalvoDex.overlay.data;
using DalvoDex.overlay.message;
using DalvoDex.overlay.utils;
using DalvoDex.overlay.lib.data;
using DalvoDex.share.advertise;

namespace DalvoDex.overlay.view.form
{
	/// <summary>
	/// The controller's window: its sessions and their state, the settings and end buttons. It
	/// answers the engines through the message worker on the main port.
	/// </summary>
	public class RealiveMainForm : Form
	{
		private const string form_title = "tcoverlay";
		private IniFileInfo iniFileInfo;
		private OptionInfo optionInfo;
		private string[] args;
		private RealiveMessageWorker messageWorker;
		private TwitterSearchWorker twitterSearchWorker;
		private ListBox lstSession;
		private Timer endTimer;
		private AdsenseWorker adsenseWorker;
		private TCAdsenseControl adsControl;

		public RealiveProcessList processList { get; private set; }

		public RealiveMainForm(IniFileInfo iniFileInfo, OptionInfo optionInfo, string[] args)
		{
			this.iniFileInfo = iniFileInfo;
			this.optionInfo = optionInfo;
			this.args = args;
			processList = new RealiveProcessList(iniFileInfo);

			Text = form_title;
			ClientSize = new Size(360, 224);
			lstSession = new ListBox { Location = new Point(8, 8), Size = new Size(344, 108) };
			Button btnOption = new Button { Location = new Point(8, 124), Size = new Size(168, 28), Text = "設定" };
			Button btnEnd = new Button { Location = new Point(184, 124), Size = new Size(168, 28), Text = "終了" };
			btnOption.Click += btnOption_Click;
			// This ends every session, not only the one selected.
			btnEnd.Click += (sender, e) => processList.allEnd();
			Controls.AddRange(new Control[] { lstSession, btnOption, btnEnd });

			adsenseWorker = new AdsenseWorker();
			adsenseWorker.initOverlay();
			adsenseWorker.init();
			processList.adsenseWorker = adsenseWorker;
			adsControl = new TCAdsenseControl();
			adsControl.adsenseWorker = adsenseWorker;
			adsControl.Location = new Point(8, 160);
			Controls.Add(adsControl);
			adsControl.init();

			// The timer checks end dates once a second, so an automatic end can come up to about a
			// second late. It starts in OnLoad.
			endTimer = new Timer { Interval = 1000 };
			endTimer.Tick += endTimer_Tick;
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			// Callbacks are set before doStart, and the worker is started before the first session
			// is launched, so messages from the new engine find their handler.
			messageWorker = new RealiveMessageWorker(this, iniFileInfo.mainTcpPort);
			messageWorker.onAppRequest = onAppRequest;
			messageWorker.onCurrentThreadChange = m => nichDataWorker(m.tcpPort).setThreadInfo(m.threadInfo);
			messageWorker.onNextThreadResponse = m => nichDataWorker(m.tcpPort).setNextThreadInfo(m.threadInfo);
			messageWorker.onPostCommentRequest = onPostCommentRequest;
			// Replaces the session's list with the one received.
			messageWorker.onRealiveModify = m => processList.getRealiveProcessInfo(m.tcpPort).realiveHistory.ngList = m.ngList;
			messageWorker.onRealiveError = m => endSession(m.tcpPort, "実況を開始できませんでした。" + m.message);
			messageWorker.onRealiveEnd = m => endSession(m.tcpPort, null);
			messageWorker.onCommandLine = m => startSession(m.args);
			messageWorker.doStart();
			endTimer.Start();
			// With no arguments, args[0] throws inside startSession, and the error is shown in a
			// box.
			startSession(args);
		}

		/// <summary>
		/// Reads the session file named first in args and starts it.
		/// </summary>
		public void startSession(string[] args)
		{
			try
			{
				RealiveInfo realiveInfo;
				using (StreamReader reader = new StreamReader(args[0]))
				{
					realiveInfo = (RealiveInfo)new XmlSerializer(typeof(RealiveInfo)).Deserialize(reader);
				}
				RealiveHistory realiveHistory = new RealiveHistory();
				// 17 digits, from the year down to the millisecond, so ids sort by start time. Two
				// starts within the same millisecond get the same id.
				realiveHistory.historyId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
				realiveHistory.realiveInfo = realiveInfo;
				// The same object is shared, not copied, so later edits from the settings dialog
				// are seen by every session.
				realiveHistory.optionInfo = optionInfo;
				// A session file never carries this back-link, because realiveHistory is not
				// written to XML, so it must be set here.
				realiveInfo.realiveHistory = realiveHistory;

				LockOnInfo lockOnInfo = new LockOnInfo();
				lockOnInfo.LockOnProcess = TransUtils.GetApplicationProcess(realiveInfo.appInfo.appPath, realiveInfo.appInfo.appArgs);
				if (lockOnInfo.LockOnProcess == null)
				{
					MessageDlgUtil.ShowErrorMessage(this, realiveInfo.appInfo.appPath + " を起動できませんでした。", form_title);
					// This returns before the list refresh, because nothing was added.
					return;
				}
				// MainWindowHandle is zero when the process has no main window yet.
				lockOnInfo.Handle = lockOnInfo.LockOnProcess.MainWindowHandle;
				realiveInfo.appInfo.lockOnInfo = lockOnInfo;

				// Run mode history goes to startHistoryProcess; every other mode goes to
				// startRealiveProcess.
				RealiveProcessInfo processInfo = realiveInfo.realiveRunMode == RealiveRunMode.history
					? processList.startHistoryProcess(realiveHistory)
					: processList.startRealiveProcess(realiveHistory);
				if (processInfo == null)
				{
					processList.closeRealiveProcess(realiveHistory);
					MessageDlgUtil.ShowErrorMessage(this, realiveInfo.RealiveName + " を開始できませんでした。", form_title);
				}
				else if (realiveInfo.liveMedia.media == LiveMediaEnum.Twitter)
				{
					// One search worker serves every Twitter session. It is created with the first
					// such session and ended only when the form closes.
					if (twitterSearchWorker == null)
					{
						twitterSearchWorker = new TwitterSearchWorker(optionInfo);
						twitterSearchWorker.doStart();
					}
					twitterSearchWorker.addProcess(processInfo);
				}
			}
			catch (Exception ex)
			{
				MessageDlgUtil.ShowErrorMessage(this, "実況を開始できませんでした。" + ex.Message, form_title);
			}
			showSessionList();
		}

		private void onAppRequest(RealiveAppRequestMessage message)
		{
			RealiveProcessInfo processInfo = processList.getRealiveProcessInfo(message.tcpPort);
			// A request from a port with no session gets no answer.
			if (processInfo == null) return;
			// appstart is visible only while the start message is being sent; once sendTcp
			// returns, the status is running.
			processInfo.runStatus = RealiveRunStatus.appstart;
			RealiveStartMessage startMessage = new RealiveStartMessage(processInfo);
			startMessage.iniFileInfo = iniFileInfo;
			startMessage.sendTcp(processInfo.tcpPort);
			processInfo.runStatus = RealiveRunStatus.running;
			showSessionList();
		}

		/// <summary>
		/// Precondition: tcpPort names a session whose data worker is a NichDataWorker. The lookup
		/// is used without a null check or a type check.
		/// </summary>
		private NichDataWorker nichDataWorker(int tcpPort)
		{
			return (NichDataWorker)processList.getRealiveProcessInfo(tcpPort).realiveDataWorker;
		}

		/// <summary>
		/// Posts through the session on the sender's port; the answer goes back to that port.
		/// </summary>
		private void onPostCommentRequest(PostCommentRequestMessage message)
		{
			RealiveProcessInfo processInfo = processList.getRealiveProcessInfo(message.tcpPort);
			// With no session or no data worker, the sender gets no reply at all.
			if (processInfo == null || processInfo.realiveDataWorker == null) return;
			processInfo.realiveDataWorker.postComment(message).sendTcp(message.tcpPort);
		}

		private void endSession(int tcpPort, string error)
		{
			RealiveProcessInfo processInfo = processList.getRealiveProcessInfo(tcpPort);
			if (processInfo == null) return;
			endSession(processInfo, error);
		}

		private void endSession(RealiveProcessInfo processInfo, string error)
		{
			// The session is taken off the search worker first, and only then closed.
			if (twitterSearchWorker != null && twitterSearchWorker.processList.Contains(processInfo))
			{
				twitterSearchWorker.removeProcess(processInfo);
			}
			processList.closeRealiveProcess(processInfo.realiveHistory);
			showSessionList();
			// The error box comes after the refresh, so the list already shows the ended session
			// while the modal box is open.
			if (error != null) MessageDlgUtil.ShowErrorMessage(this, error, form_title);
		}

		private void btnOption_Click(object sender, EventArgs e)
		{
			// With nothing selected (-1), the first session is used. With no sessions, the method
			// returns.
			int index = Math.Max(lstSession.SelectedIndex, 0);
			if (index >= processList.processList.Count) return;
			RealiveProcessInfo processInfo = processList.processList[index];
			RealiveHistory realiveHistory = processInfo.realiveHistory;
			RealiveOptionDlg dlg = new RealiveOptionDlg(realiveHistory, optionInfo, realiveHistory.startDate);
			if (dlg.ShowDialog(this) != DialogResult.OK) return;

			// The order is: save beside the exe, then send to every engine, then update the search
			// worker.
			optionInfo.save(TenUtils.getStartupPath() + @"\" + OptionInfo.FILE_NAME);
			processList.sendOptionInfo(optionInfo);
			if (twitterSearchWorker != null) twitterSearchWorker.modifyTwitterSetup(optionInfo);
			// A session with no engine has no port to tell.
			if (dlg.ngModifyFlg && processInfo.realiveProcess != null)
			{
				RealiveModifyMessage message = new RealiveModifyMessage();
				message.ngList = realiveHistory.ngList;
				message.sendTcp(processInfo.tcpPort);
			}
		}

		/// <summary>
		/// Ends each session whose schedule asks to end automatically at its end date.
		/// </summary>
		private void endTimer_Tick(object sender, EventArgs e)
		{
			// The loop runs over a copy, because endSession removes entries from the list during
			// the loop.
			foreach (RealiveProcessInfo processInfo in processList.processList.ToArray())
			{
				RealiveScheduleOnceInfo once = processInfo.realiveHistory.realiveInfo.scheduleInfo.once;
				if (once.isEndDate && once.autoEndMode && DateTime.Now >= once.endDate
					&& processInfo.runStatus != RealiveRunStatus.runend)
				{
					processInfo.runStatus = RealiveRunStatus.runend;
					// A session with no engine is ended here; an engine ends and then tells us.
					if (processInfo.realiveProcess == null) endSession(processInfo, null);
					else new RealiveEndMessage().sendTcp(processInfo.tcpPort);
					showSessionList();
				}
			}
		}

		private void showSessionList()
		{
			// The selection is kept by position. Items.Clear resets it, and it is restored only if
			// that position still exists.
			int index = lstSession.SelectedIndex;
			lstSession.Items.Clear();
			foreach (RealiveProcessInfo processInfo in processList.processList)
			{
				lstSession.Items.Add(processInfo.realiveHistory.realiveInfo.RealiveName + " : " + processInfo.runStatus);
			}
			if (index < lstSession.Items.Count) lstSession.SelectedIndex = index;
		}

		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			// The timer is stopped first, so no end tick runs during shutdown.
			endTimer.Stop();
			processList.allEnd();
			if (twitterSearchWorker != null) twitterSearchWorker.doEnd();
			adsControl.close();
			adsenseWorker.end();
			base.OnFormClosing(e);
			// Exits the process even if worker threads are still running.
			Environment.Exit(0);
		}
	}
}
