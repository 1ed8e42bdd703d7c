/*
 * Shows modal message boxes with only an OK button. Error boxes use the error icon, are owned by a
 * window and are titled tcoverlay unless a title is given; info boxes use the information icon and
 * have no owner.
 */
using System;
using System.Windows.Forms;

namespace DalvoDex.overlay.utils
{
	public class MessageDlgUtil
	{
		private const string DEFAULT_TITLE = "tcoverlay";

		public static DialogResult ShowErrorMessage( IWin32Window owner, string message )
		{
			return ShowErrorMessage( owner, message, DEFAULT_TITLE );
		}

		public static DialogResult ShowErrorMessage( IWin32Window owner, string message, string title )
		{
			return MessageBox.Show( owner, message, title, MessageBoxButtons.OK, MessageBoxIcon.Error );
		}

		public static DialogResult ShowInfoMessage( string message, string title )
		{
			return MessageBox.Show( message, title, MessageBoxButtons.OK, MessageBoxIcon.Information );
		}
	}
}
