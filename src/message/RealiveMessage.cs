using System;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;

namespace DalvoDex.overlay.message
{
	/// <summary>
	/// A message between the controller and an engine: one TCP connection to this machine's
	/// localhost per message, written with BinaryFormatter, as RealiveMessageWorker.runTcp reads
	/// it.
	/// </summary>
	[Serializable]
	public class RealiveMessage
	{
		public RealiveMessageEnum orderType { get; set; }

		public void sendTcp(int port)
		{
			using (TcpClient client = new TcpClient())
			{
				client.Connect(System.Net.Dns.GetHostEntry("localhost").AddressList[0], port);
				using (NetworkStream stream = client.GetStream())
				{
					new BinaryFormatter().Serialize(stream, this);
				}
			}
		}
	}
}
