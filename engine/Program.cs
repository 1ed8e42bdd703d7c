using System;
using System.Windows.Forms;

namespace DalvoDex.overlay.engine
{
	/// <summary>
	/// tcoverlay_engine.exe PORT MAINPORT: started by the controller for one session.
	/// </summary>
	static class Program
	{
		[STAThread]
		static void Main(string[] args)
		{
			Application.EnableVisualStyles();
			Application.Run(new TCEngineForm(int.Parse(args[0]), int.Parse(args[1])));
		}
	}
}
