using System;
using DalvoDex.overlay.message;

namespace DalvoDex.overlay.core
{
	/// <summary>
	/// The object runIpc reads a message from; Counter is 0 while the message is unread.
	/// </summary>
	public class IpcRemoteObject : MarshalByRefObject
	{
		public RealiveMessage realiveMessage { get; set; }

		public int Counter { get; set; }
	}
}
