/*
 * Keeps an overlay form lined up with a watched application window by polling it from a background
 * thread every half second. A createInstance overload stores one shared instance tied to either a
 * RealiveWorker or a RealiveViewWorker. start launches the polling loop and end stops it. Each
 * pass hides the form while the target window is minimized. Otherwise it reads the window
 * rectangle and, only when that differs from the one cached for the session Id, moves the form on
 * its UI thread and reports the new size to the worker.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using System.Threading;

using DalvoDex.overlay.utils;
using DalvoDex.overlay.lib.data;
using DalvoDex.overlay.data;


namespace DalvoDex.overlay.core
{
	public class AppWatcher
	{
		/// <summary>
		/// Holds the last instance made by either createInstance overload. getInstance returns null
		/// until one has been called, and each later call replaces it.
		/// </summary>
		private static AppWatcher appWatcher;
		/// <summary>
		/// Holds the last window rectangle seen for each session Id string, so an unmoved window is
		/// not repositioned again.
		/// </summary>
		private Hashtable rectTable;
		private RealiveWorker realiveWorker;
		private RealiveViewWorker realiveViewWorker;

		/// <summary>
		/// Starts true so run exits at once unless start has cleared it. end sets it from another
		/// thread to stop the loop.
		/// </summary>
		private bool bTerminate;
		private Thread workerThread;
		public delegate void AppWatchDelegate();

		public static AppWatcher createInstance(RealiveWorker realiveWorker)
		{
			appWatcher = new AppWatcher(realiveWorker);
			return appWatcher;
		}

		public static AppWatcher createInstance(RealiveViewWorker realiveViewWorker)
		{
			appWatcher = new AppWatcher(realiveViewWorker);
			return appWatcher;
		}

		public static AppWatcher getInstance()
		{
			return appWatcher;
		}

		private AppWatcher(RealiveWorker realiveWorker)
		{
			rectTable = new Hashtable();
			this.realiveWorker = realiveWorker;
			this.realiveViewWorker = null;
			bTerminate = true;
		}

		private AppWatcher(RealiveViewWorker realiveViewWorker)
		{
			rectTable = new Hashtable();
			this.realiveViewWorker = realiveViewWorker;
			this.realiveWorker = null;
			bTerminate = true;
		}

		public void start()
		{
			// This is cleared before the thread starts so that run's first loop test passes.
			bTerminate = false;
			workerThread = new Thread(run);
			workerThread.Start();
		}

		/// <summary>
		/// Only the RealiveWorker path runs when both workers are set, but each constructor sets
		/// exactly one of them. Any exception in a pass is swallowed so that polling continues.
		/// </summary>
		public void run()
		{
			while (!bTerminate)
			{
				try
				{
					if (realiveWorker != null)
					{
						setAutoFormPosition(realiveWorker);
					}
					else if (realiveViewWorker != null)
					{
						setAutoFormPosition(realiveViewWorker);
					}
				}
				catch (Exception)
				{
				}
				Application.DoEvents();
				// The 500 ms pause sets how quickly the form follows a moved or minimized window.
				Thread.Sleep(500);
			}
		}

		private void setAutoFormPosition(RealiveWorker realiveWorker)
		{
			Form transForm = realiveWorker.transForm;
			WinApiUtil.WinApiRect prevRect = new WinApiUtil.WinApiRect();

			ApplicationInfo appInfo = realiveWorker.realiveInfo.appInfo;
			string Id = realiveWorker.realiveInfo.Id;

			// A null link anywhere in the chain, or an exited target process, ends the pass
			// without touching the form.
			if (transForm == null) return;
			if (appInfo == null || appInfo.lockOnInfo == null) return;

			if (appInfo.lockOnInfo.LockOnProcess == null) return;

			if (appInfo.lockOnInfo.LockOnProcess.HasExited) return;

			bool bVisible = true;

			if (WinApiUtil.IsIconic(appInfo.lockOnInfo.Handle))
			{
				bVisible = false;
			}
			else
			{
				bVisible = true;
			}

			// Invoke blocks this thread until the UI thread has applied the visibility. If it
			// throws, run's catch absorbs the exception.
			transForm.Invoke(new AppWatchDelegate(delegate ()
			{
				transForm.Visible = bVisible;
			}));
			if (!bVisible) return;

			bool existsRect = false;
			if (rectTable.ContainsKey(Id))
			{
				prevRect = (WinApiUtil.WinApiRect)rectTable[Id];
				existsRect = true;
			}

			WinApiUtil.WinApiRect rect = new WinApiUtil.WinApiRect();
			// A return of 0 from GetWindowRect means the call failed, so the form keeps its old
			// position and the cache is left unchanged.
			int status = WinApiUtil.GetWindowRect(appInfo.lockOnInfo.Handle, out rect);
			if (status == 0)
				return;

			bool setRectFlag = true;
			// The first rectangle seen for an Id always triggers positioning, because there is
			// nothing to compare it against.
			if (existsRect)
			{
				if (TransUtils.equalsRect(prevRect, rect))
				{
					setRectFlag = false;
				}
			}
			if (setRectFlag)
			{
				if (rectTable.ContainsKey(Id))
				{
					rectTable[Id] = rect;
				}
				else
				{
					rectTable.Add(Id, rect);
				}
				transForm.Invoke(new AppWatchDelegate(delegate ()
				{
					TransUtils.setFormPosition(transForm, appInfo, rect);
					realiveWorker.changeBackPositionSize(transForm.Width, transForm.Height);
				}));
			}
		}

		/// <summary>
		/// Follows the same steps as the RealiveWorker overload, applied to a RealiveViewWorker.
		/// </summary>
		private void setAutoFormPosition(RealiveViewWorker realiveViewWorker)
		{
			Form transForm = realiveViewWorker.transForm;
			WinApiUtil.WinApiRect prevRect = new WinApiUtil.WinApiRect();

			ApplicationInfo appInfo = realiveViewWorker.realiveInfo.appInfo;
			string Id = realiveViewWorker.realiveInfo.Id;

			if (transForm == null) return;
			if (appInfo == null || appInfo.lockOnInfo == null) return;

			if (appInfo.lockOnInfo.LockOnProcess == null) return;

			if (appInfo.lockOnInfo.LockOnProcess.HasExited) return;

			bool bVisible = true;

			if (WinApiUtil.IsIconic(appInfo.lockOnInfo.Handle))
			{
				bVisible = false;
			}
			else
			{
				bVisible = true;
			}

			transForm.Invoke(new AppWatchDelegate(delegate ()
			{
				transForm.Visible = bVisible;
			}));
			if (!bVisible) return;

			bool existsRect = false;
			if (rectTable.ContainsKey(Id))
			{
				prevRect = (WinApiUtil.WinApiRect)rectTable[Id];
				existsRect = true;
			}

			WinApiUtil.WinApiRect rect = new WinApiUtil.WinApiRect();
			int status = WinApiUtil.GetWindowRect(appInfo.lockOnInfo.Handle, out rect);
			
			if (status == 0)
				return;

			bool setRectFlag = true;
			if (existsRect)
			{
				if (TransUtils.equalsRect(prevRect, rect))
				{
					setRectFlag = false;
				}
			}
			if (setRectFlag)
			{
				if (rectTable.ContainsKey(Id))
				{
					rectTable[Id] = rect;
				}
				else
				{
					rectTable.Add(Id, rect);
				}
				transForm.Invoke(new AppWatchDelegate(delegate ()
				{
					TransUtils.setFormPosition(transForm, appInfo, rect);
					realiveViewWorker.changeBackPositionSize(transForm.Width, transForm.Height);
				}));
			}
		}

		/// <summary>
		/// start must have run first, since workerThread is set only there. The loop pumps messages
		/// while waiting for run to finish its current pass, so pending Invoke calls from the
		/// worker thread can still complete.
		/// </summary>
		public void end()
		{
			bTerminate = true;
			while (workerThread.IsAlive)
			{
				Application.DoEvents();
			}

		}
	}
}
