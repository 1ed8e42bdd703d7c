// Plain stand-in for recordplay_engine.exe, the history playback program that these sources
// don't include: started by RealiveProcessList.startHistoryProcess as "PORT MAINPORT", it plays
// nothing; it shows a small window and ends on a RealiveEndMessage (or when closed), telling the
// controller, so the history session's life runs through the controller.
using System;
using System.Drawing;
using System.Windows.Forms;
using DalvoDex.overlay.core;
using DalvoDex.overlay.message;

namespace DalvoDex.overlay.stub
{
	static class Program
	{
		[STAThread]
		static void Main(string[] args)
		{
			int port = int.Parse(args[0]);
			int mainPort = int.Parse(args[1]);
			Form form = new Form { Text = "recordplay_engine " + port, ClientSize = new Size(240, 40) };
			form.Controls.Add(new Label { Text = "playback stand-in", Dock = DockStyle.Fill });
			RealiveMessageWorker messageWorker = new RealiveMessageWorker(form, port);
			messageWorker.onRealiveEnd = m => form.Close();
			form.Load += (sender, e) => messageWorker.doStart();
			form.FormClosed += (sender, e) =>
			{
				new RealiveEndMessage { tcpPort = port }.sendTcp(mainPort);
				Environment.Exit(0);
			};
			Application.Run(form);
		}
	}
}
