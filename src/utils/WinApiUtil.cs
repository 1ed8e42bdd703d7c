using System;
using System.Runtime.InteropServices;

namespace DalvoDex.overlay.utils
{
	/// <summary>
	/// The few user32 calls the overlay makes to follow the locked-on window.
	/// </summary>
	public class WinApiUtil
	{
		[StructLayout( LayoutKind.Sequential )]
		public struct WinApiRect
		{
			public int left;
			public int top;
			public int right;
			public int bottom;
		}

		[StructLayout( LayoutKind.Sequential )]
		public struct COPYDATASTRUCT
		{
			public IntPtr dwData;
			public int cbData;
			public IntPtr lpData;
		}

		/// <summary>
		/// Screen rectangle of the window; 0 when it can't be read.
		/// </summary>
		[DllImport( "user32" )]
		public static extern int GetWindowRect( IntPtr hWnd, out WinApiRect rect );

		[DllImport( "user32" )]
		[return: MarshalAs( UnmanagedType.Bool )]
		public static extern bool IsIconic( IntPtr hWnd );
	}
}
