/*
 * Base for workers that gather live data on their own thread. CreateWorker picks a subclass from
 * the live media in the process info. doStart fixes the start time, marks the history as live and
 * runs run on a new thread. doEnd sets TerminateFlg and waits for that thread to end, so a
 * subclass's run must return once TerminateFlg is true.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using Quarivex.lib.log;
using DalvoDex.overlay.data;
using DalvoDex.overlay.message;
using DalvoDex.share.advertise;

namespace DalvoDex.overlay.core
{
	public abstract class RealiveDataWorker
	{
		internal Logger logger { get; set; }


		/// <summary>
		/// Only NichanNamakakiko, Twitter and NicoLive map to a worker; any other media returns
		/// null, which callers must handle.
		/// </summary>
		public static RealiveDataWorker CreateWorker(RealiveProcessInfo realiveProcessInfo)
		{
			RealiveHistory realiveHistory = realiveProcessInfo.realiveHistory;

			if (realiveHistory.realiveInfo.liveMedia.media == LiveMediaEnum.NichanNamakakiko)
			{
				return new NichDataWorker(realiveProcessInfo);
			}
			else if (realiveHistory.realiveInfo.liveMedia.media == LiveMediaEnum.Twitter)
			{
				return new TwitterDataWorker(realiveProcessInfo);
			}
			else if (realiveHistory.realiveInfo.liveMedia.media == LiveMediaEnum.NicoLive)
			{
				return new NicoLiveDataWorker(realiveProcessInfo);
			}

			return null;
		}


		public RealiveInfo realiveInfo;
		public RealiveHistory realiveHistory;
		public RealiveProcessInfo realiveProcessInfo;
		public DateTime startTime;
		protected object lockObj;

		public bool bDelegate;
		public Thread workerThread;
		public bool TerminateFlg { get; set; }


		public AdsenseWorker adsenseWorker { get; set; }

		public RealiveDataWorker(RealiveProcessInfo realiveProcessInfo)
		{
			this.realiveProcessInfo = realiveProcessInfo;
			this.realiveHistory = realiveProcessInfo.realiveHistory;
			this.realiveInfo = realiveHistory.realiveInfo;
			this.TerminateFlg = false;
			this.lockObj = new object();
			bDelegate = false;
		}


		/// <summary>
		/// The start time is the scheduled liveDate when liveDateFlag is set, otherwise the current
		/// time, and it is written to the history before the thread starts.
		/// </summary>
		public virtual void doStart()
		{
			TerminateFlg = false;

			if (realiveInfo.scheduleInfo.once.liveDateFlag)
			{
				this.startTime = realiveInfo.scheduleInfo.once.liveDate;
			}
			else
			{
				this.startTime = System.DateTime.Now;
			}

			realiveHistory.startDate = startTime;
			realiveHistory.isRealive = true;

			workerThread = new Thread(new ThreadStart(run));
			workerThread.Start();
		}

		public virtual void doEnd()
		{
			// Waits with no timeout, calling Application.DoEvents each pass so the UI keeps
			// processing messages while run finishes; the end date is recorded only after the
			// thread has stopped.
			TerminateFlg = true;
			
			bool isClosed = false;

			while(isClosed == false)
			{
				if (workerThread != null)
				{
					try
					{
						if (workerThread.IsAlive == false)
						{
							isClosed = true;
						}
					}
					catch
					{
					}
				}
				else
				{
					isClosed = true;
				}

				Application.DoEvents();
			}

			realiveHistory.endDate = System.DateTime.Now;
			realiveHistory.isRealive = false;
		}

		public abstract bool before();
		public abstract void run();
		public abstract PostCommentResponseMessage postComment(PostCommentRequestMessage message);
	}
}
