using System;
using System.Drawing;
using System.Windows.Forms;
using DalvoDex.overlay.core;
using DalvoDex.overlay.data;
using DalvoDex.overlay.utils;

namespace DalvoDex.overlay
{
	/// <summary>
	/// The overlay: a borderless top-most form whose background is see-through, on which the
	/// worker draws its comments.
	/// </summary>
	public class TransForm : Form
	{
		/// <summary>
		/// Background and transparency key; a colour no comment uses, so black shadows still show.
		/// </summary>
		public static readonly Color KEY_COLOR = Color.FromArgb( 1, 2, 3 );

		public RealiveWorker worker;
		public RealiveViewWorker viewWorker;

		private TransFormMode transFormMode;

		public TransForm()
		{
			this.Text = "tcoverlay";
			this.StartPosition = FormStartPosition.Manual;
			this.ShowInTaskbar = false;
			this.TopMost = true;
			this.BackColor = KEY_COLOR;
			this.TransparencyKey = KEY_COLOR;
			this.DoubleBuffered = true;
			this.SetStyle( ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true );
			this.mode = TransFormMode.RealiveMode;

			this.Paint += new PaintEventHandler( TransForm_Paint );
			this.Resize += new EventHandler( TransForm_Resize );
			this.Move += new EventHandler( TransForm_Move );
		}

		/// <summary>
		/// RealiveMode shows the comments without a frame; PositionMode gives a sizable frame so
		/// the overlay can be moved and sized by hand.
		/// </summary>
		public TransFormMode mode
		{
			get { return transFormMode; }
			set {
				transFormMode = value;
				if ( value == TransFormMode.PositionMode ) {
					this.FormBorderStyle = FormBorderStyle.Sizable;
				}
				else {
					this.FormBorderStyle = FormBorderStyle.None;
				}
			}
		}

		private void TransForm_Paint( object sender, PaintEventArgs e )
		{
			if ( viewWorker != null ) {
				viewWorker.LabelPaint( e );
			}
			else if ( worker != null ) {
				worker.LabelPaint( e );
			}
		}

		private void TransForm_Resize( object sender, EventArgs e )
		{
			if ( viewWorker != null ) {
				viewWorker.TransFormResize( sender, e );
			}
			else if ( worker != null ) {
				worker.TransFormResize( sender, e );
			}
		}

		/// <summary>
		/// A move by hand in PositionMode is kept as the new offset from the locked-on window.
		/// </summary>
		private void TransForm_Move( object sender, EventArgs e )
		{
			if ( transFormMode != TransFormMode.PositionMode ) {
				return;
			}
			if ( viewWorker != null ) {
				TransUtils.setDiffRectInfo( this, viewWorker.realiveInfo.appInfo );
			}
			else if ( worker != null ) {
				TransUtils.setDiffRectInfo( this, worker.realiveInfo.appInfo );
			}
		}
	}
}
