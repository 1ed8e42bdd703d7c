using System;
using System.Diagnostics;

namespace DalvoDex.overlay.lib.data
{
	/// <summary>
	/// The process and window the overlay follows.
	/// </summary>
	[Serializable]
	public class LockOnInfo
	{
		[NonSerialized]
		private Process lockOnProcess;

		public Process LockOnProcess { get { return lockOnProcess; } set { lockOnProcess = value; } }

		public IntPtr Handle { get; set; }
	}
}
