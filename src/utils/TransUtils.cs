using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using DalvoDex.overlay.data;

namespace DalvoDex.overlay.utils
{
	/// <summary>
	/// Places the overlay over the locked-on window: window rectangle plus the offsets kept in
	/// ApplicationInfo.
	/// </summary>
	public class TransUtils
	{
		/// <summary>
		/// Places the form over the locked-on window. With no window locked on, or when its
		/// rectangle can't be read or it is minimized, the form keeps its own place.
		/// </summary>
		public static void setFormPosition( Form form, ApplicationInfo appInfo )
		{
			WinApiUtil.WinApiRect rect;
			if ( getLockOnRect( appInfo, out rect ) ) {
				setFormPosition( form, appInfo, rect );
			}
		}

		public static void setFormPosition( Form form, ApplicationInfo appInfo, WinApiUtil.WinApiRect rect )
		{
			form.SetBounds(
				rect.left + appInfo.diffLeft,
				rect.top + appInfo.diffTop,
				rect.right - rect.left + appInfo.diffWidth,
				rect.bottom - rect.top + appInfo.diffHeight );
		}

		/// <summary>
		/// Keeps the form's rectangle minus the locked-on window's rectangle as the offsets.
		/// </summary>
		public static void setDiffRectInfo( Form form, ApplicationInfo appInfo )
		{
			WinApiUtil.WinApiRect rect;
			if ( !getLockOnRect( appInfo, out rect ) ) {
				return;
			}
			appInfo.diffLeft = form.Left - rect.left;
			appInfo.diffTop = form.Top - rect.top;
			appInfo.diffWidth = form.Width - ( rect.right - rect.left );
			appInfo.diffHeight = form.Height - ( rect.bottom - rect.top );
		}

		public static bool equalsRect( WinApiUtil.WinApiRect a, WinApiUtil.WinApiRect b )
		{
			return a.left == b.left && a.top == b.top && a.right == b.right && a.bottom == b.bottom;
		}

		/// <summary>
		/// Starts the program with the arguments; null when it can't be started.
		/// </summary>
		public static Process GetApplicationProcess( string cmd, string arg )
		{
			try {
				ProcessStartInfo info = new ProcessStartInfo( cmd.Replace( '\\', Path.DirectorySeparatorChar ), arg );
				info.UseShellExecute = false;
				info.WorkingDirectory = TenUtils.getStartupPath();
				return Process.Start( info );
			}
			catch ( Exception ) {
				return null;
			}
		}

		private static bool getLockOnRect( ApplicationInfo appInfo, out WinApiUtil.WinApiRect rect )
		{
			rect = new WinApiUtil.WinApiRect();
			if ( appInfo == null || appInfo.lockOnInfo == null ) {
				return false;
			}
			if ( WinApiUtil.IsIconic( appInfo.lockOnInfo.Handle ) ) {
				return false;
			}
			return WinApiUtil.GetWindowRect( appInfo.lockOnInfo.Handle, out rect ) != 0;
		}
	}
}
