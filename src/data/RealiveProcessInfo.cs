/*
 * Describes one session: the history entry it plays, its type, its helper's TCP port, its data
 * worker, and its run mode and status. The process and worker fields are marked NonSerialized, so
 * formatter serialization leaves them out.
 */
using System;
using System.Diagnostics;
using DalvoDex.overlay.message;
using DalvoDex.overlay.utils;

using System.Windows.Forms;
using System.Net.NetworkInformation;


using System.Net.Sockets;


using DalvoDex.overlay.data;
using DalvoDex.overlay.lib.data;
using DalvoDex.overlay.core;
using DalvoDex.overlay.view.form;

using System.Resources;
using System.Drawing.Imaging;
using System.Runtime.Serialization.Json;


namespace DalvoDex.overlay.data
{
	[Serializable]
	public class RealiveProcessInfo
	{
		[NonSerialized]
		public Process realiveProcess;

		public RealiveHistory realiveHistory { get; set; }

		public RealiveProcessTypeEnum procType { get; set; }

		public int tcpPort { get; set; }

		[NonSerialized]
		public RealiveDataWorker realiveDataWorker;

		public RealiveRunMode realiveRunMode { get; set; }

		public RealiveRunStatus runStatus { get; set; }

		/// <summary>
		/// Copies the run mode from the history's info, and starts the status at none.
		/// </summary>
		public RealiveProcessInfo(RealiveHistory realiveHistory)
		{
			this.realiveHistory = realiveHistory;
			runStatus = RealiveRunStatus.none;
			this.realiveRunMode = realiveHistory.realiveInfo.realiveRunMode;
		}
	}
}
