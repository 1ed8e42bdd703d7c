/*
 * Runs a scrolling comment overlay on a transparent form and picks the subclass for each live
 * media. CreateWorker chooses the subclass, init shows the form and builds the lane list, and
 * doStart sets the start time and launches two threads: the subclass's run, which feeds
 * commentList, and view, which ticks every 125 or 150 ms. Each tick, commentPosition moves due
 * comments from commentList into viewList, advances them and drops expired ones, all under the
 * viewList lock. LabelPaint and the resize handlers take the same lock, and doEnd sets
 * TerminateFlg and waits for both threads. RealiveWorkerList groups other workers so they can all
 * be ended together.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Threading;
using System.Drawing;
using DalvoDex.overlay;
using DalvoDex.overlay.core;
using DalvoDex.overlay.data;
using DalvoDex.overlay.message;
using DalvoDex.share.advertise;

namespace DalvoDex.overlay.core
{
	/// <summary>
	/// Subclasses supply before, run, addComment and NGReset; the base class owns timing,
	/// placement, painting and thread shutdown.
	/// </summary>
	public abstract class RealiveViewWorker
	{
		/// <summary>
		/// Signature of onGraphViewSetData; nothing in the base class invokes it.
		/// </summary>
		public delegate void GraphViewSetDataEvent( List<RealiveComment> comList );
		public RealiveInfo realiveInfo;
		public RealiveHistory realiveHistory;
		public TransForm transForm;
		public OptionInfo optionInfo;
		/// <summary>
		/// Comments currently on screen, read by the paint handler and written by the drawing
		/// thread, so every access here is inside lock(viewList).
		/// </summary>
		public List<RealiveComment> viewList;
		/// <summary>
		/// Comments waiting for their time; commentPosition moves them to viewList or drops them.
		/// </summary>
		public List<RealiveComment> commentList;
		public List<RealiveComment> graphViewCommentList;
		public DateTime startTime;
		protected DateTime viewTime;
		protected DateTime beforeTime;
		/// <summary>
		/// Moments when the current top and bottom stacks began, used to reset upPos and bottomPos
		/// after upDownViewTime seconds.
		/// </summary>
		protected DateTime	upStartTime;
		protected DateTime	downStartTime;
		/// <summary>
		/// Pixel height already used by the top-down stack (upPos) and the bottom-up stack
		/// (bottomPos) of fixed comments.
		/// </summary>
		protected int upPos;
		protected int	bottomPos;
		/// <summary>
		/// Seconds accumulated since the lane occupancy was last decayed or reset; it grows by one
		/// tick length per pass and can be lowered when a scroller enters.
		/// </summary>
		protected double dInterval;
		protected CommentBackPositionList backPosList;
		/// <summary>
		/// Tick lengths in ms; commentPosition adds the matching 0.125 or 0.15 seconds, so both
		/// must change together.
		/// </summary>
		protected const int viewtimer_interval = 125;
		protected const int viewtimer_interval_shadow = 150;
		protected const int runtimer_interval = 150;
		protected const double max_range = 1F;
		/// <summary>
		/// A comment up to half a second before its time is already placed, partly off the right
		/// edge.
		/// </summary>
		protected const double min_range = -0.5F;
		/// <summary>
		/// Seconds a scrolling comment takes to cross; also the age after which a pending comment
		/// is discarded.
		/// </summary>
		protected const int scroll_viewtime = 8;
		protected const int realive_correcttime = 60;//放送枠が制定されている場合の、予定開始をどこまで遡るかのオフセット値
		protected const int standard_width = 512;//コメント速度調整に326を使用していたものを，標準の大きさを512として変更する。
		protected object lockObj;
		public bool bDelegate;
		public RealiveViewWorker.GraphViewSetDataEvent onGraphViewSetData;
		internal AppWatcher appWatcher;

		public PenaltyOutList penaltyList;
		/// <summary>
		/// Set by doEnd and cleared by doStart; every loop in both threads checks it to stop early.
		/// </summary>
		public bool TerminateFlg{get;set;}
		public Thread commentThread;
		public Thread workerThread;
		public IniFileInfo iniFileInfo;

		public abstract bool before();
		public abstract void run();
		public abstract void addComment( ReceiveCommentMessage message );
		public abstract void NGReset();

		#region プロパティ
		public AdsenseWorker adsenseWorker {
			get;
			set;
		}

		public CommentListBox commentListBox {
			get;
			set;
		}

		public int tcpPort {
			set;
			get;
		}

		#endregion

		/// <summary>
		/// Returns null for any media other than the three listed, so callers must check the
		/// result.
		/// </summary>
		public static RealiveViewWorker CreateWorker( RealiveHistory realiveHistory, TransForm transForm, IniFileInfo iniFileInfo )
		{
			if ( realiveHistory.realiveInfo.liveMedia.media == LiveMediaEnum.NichanNamakakiko ) {
				return new NichViewWorker( realiveHistory, transForm, iniFileInfo );
			}//if
			else if ( realiveHistory.realiveInfo.liveMedia.media == LiveMediaEnum.Twitter ) {
				return new TwitterViewWorker( realiveHistory, transForm, iniFileInfo );
			}//else if
			else if ( realiveHistory.realiveInfo.liveMedia.media == LiveMediaEnum.NicoLive ) {
				return new NicoLiveViewWorker( realiveHistory, transForm, iniFileInfo );
			}//else if
			
			return null;
		}//CreateWorker


		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// <param name="realiveHistory">ライブ情報</param>
		/// <param name="transForm">オーバーレイ画像</param>
		public RealiveViewWorker( RealiveHistory realiveHistory, TransForm transForm, IniFileInfo iniFileInfo )
		{
			this.realiveHistory = realiveHistory;
			this.realiveInfo = realiveHistory.realiveInfo;
			this.transForm = transForm;
			this.optionInfo = realiveHistory.optionInfo;
			this.iniFileInfo = iniFileInfo;

			viewList = new List<RealiveComment>();
			commentList = new List<RealiveComment>();
			graphViewCommentList = new List<RealiveComment>();
			// Gives the form a back-reference to this worker. backPosList stays null until init or
			// a resize handler creates it.
			transForm.viewWorker = this;

			TerminateFlg = false;

			backPosList = null;
			dInterval = 0;
			upPos = 0;
			bottomPos = 0;

			lockObj = new object();
			bDelegate = false;
			appWatcher = null;

			onGraphViewSetData = null;
			penaltyList = new PenaltyOutList( realiveHistory );
		}//RealiveViewWorker(..)



		/// <summary>
		/// Must run before doStart, because commentPosition uses backPosList without a null check.
		/// </summary>
		public void init()
		{
			transForm.Show();
			DalvoDex.overlay.utils.TransUtils.setFormPosition( transForm, realiveInfo.appInfo );//transFormの位置を決める
			transForm.TopMost = true;
			transForm.BringToFront();

			backPosList = new CommentBackPositionList( transForm.Width, 0, transForm.Height );
		}//init()



		public virtual void doStart()
		{
			transForm.Invalidate();

			TerminateFlg = false;

			// A scheduled date still in the future delays the display until then, and a date
			// already passed starts it now; view sleeps until startTime.
			if ( realiveInfo.scheduleInfo.once.liveDateFlag ) {
				if ( DateTime.Now <= realiveInfo.scheduleInfo.once.liveDate ) {
					startTime = realiveInfo.scheduleInfo.once.liveDate;
				}//if
				else {
					startTime = DateTime.Now;
				}//else
			}//if
			else {
				startTime = DateTime.Now;
			}//else

			realiveHistory.startDate = startTime;
			realiveHistory.isRealive = true;

			viewTime = DateTime.Now;

			// The watcher is started before the threads and ended in doEnd after they stop.
			appWatcher = AppWatcher.createInstance( this );
			appWatcher.start();

			// run and view both start here, and doEnd waits until both report not alive.
			workerThread = new Thread( this.run );
			workerThread.Start();
			commentThread = new Thread( this.view );
			commentThread.Start();
		}//doSatrt()


		/// <summary>
		/// Blocks until both threads have ended, then records the end and releases the shared
		/// graphics object so no thread can still be using it.
		/// </summary>
		public virtual void doEnd()
		{
			bool workerThreadEnded = false;
			bool commentThreadEnded = false;

			// Both loops poll this flag, so setting it is the only stop signal; there is no join
			// or abort.
			TerminateFlg = true;

			// 各スレッドが終了してから終了する。
			while ( !workerThreadEnded || !commentThreadEnded ) {
				if ( !workerThreadEnded ) {
					if ( workerThread != null ) {
						try {
							if ( !workerThread.IsAlive ) {
								workerThreadEnded = true;
							}//if
						}//try
						catch {
							//スレッドが切断されていた場合は終了する
						}//catch
					}//if
					else {
						workerThreadEnded = true;
					}//else
				}//if
				if ( !commentThreadEnded ) {
					if ( commentThread != null ) {
						try {
							if ( !commentThread.IsAlive ) {
								commentThreadEnded = true;
							}//if
						}//try
						catch {
							//スレッドが切断されていた場合は終了する
						}//catch
					}//if
					else {
						commentThreadEnded = true;
					}//else
				}//if
				// Pumps form messages while waiting, so a thread waiting on the form thread can
				// still finish and the wait can end.
				Application.DoEvents();
			}//while

			realiveHistory.endDate = DateTime.Now;
			realiveHistory.isRealive = false;

			// graphicsObj is static on RealiveCommentBase, so it is shared by every worker.
			if ( RealiveCommentBase.graphicsObj != null ) {
				RealiveCommentBase.graphicsObj.Dispose();
				RealiveCommentBase.graphicsObj = null;
			}//if

			if ( appWatcher != null ) {
				appWatcher.end();
			}//if
		}



		// 描画
		public void view()
		{
			// 指定の時間が来るまでループ (終了が来たら待たない)
			while ( startTime > DateTime.Now && !TerminateFlg ) {
				Thread.Sleep( viewtimer_interval );
			}//while

			// The first tick runs straight after the wait, with no initial sleep.
			beforeTime = DateTime.Now;

			while ( !TerminateFlg ) {
				try {
					viewTime = DateTime.Now;
					beforeTime = DateTime.Now;

					// コメントの位置を決める
					// Paint and resize on the form thread take the same lock. It is viewList's, not
					// lockObj, which a subclass holds while it waits on the form thread.
					lock ( viewList ) {
						commentPosition();
					}//lock

					if ( TerminateFlg ) {
						return;
					}//if
				}//try
				catch (Exception) {
				}//catch

				// The sleep length matches the increment commentPosition used on this tick.
				if ( optionInfo.commentShadow ) {
					Thread.Sleep( viewtimer_interval_shadow );
				}//if
				else {
					Thread.Sleep( viewtimer_interval );
				}//else
			}//while
		}//view()



		/// <summary>
		/// One animation tick: first decays lane occupancy, then moves and expires comments already
		/// shown, then places pending comments whose time has come, then asks the form to repaint.
		/// </summary>
		public virtual void commentPosition()
		{
			int xpos = 0;
			int ypos = 0;
			int width;
			int xposIncrement;
			int screenWidth;
			double interval;
			double speed;
			TimeSpan ts;

			if ( optionInfo.commentShadow ) {
				dInterval+=0.15;
				backPosList.move( 0.15 );
			}
			else {
				dInterval+=0.125;
				backPosList.move( 0.125 );
			}

			// About every 4 seconds, or when the lanes fill the form height, the overlap count
			// shrinks to 70% with integer truncation (5 becomes 3), and once it reaches zero the
			// lane height is reset to zero.
			if ( dInterval >= 4 || backPosList.MaxCommentBottom >= ( backPosList.Bottom - backPosList.Top ) ) {
				if ( 0 < backPosList.duplicateCount ) {
					backPosList.duplicateCount *= 7;
					backPosList.duplicateCount /= 10;
				}//if
				else {
					backPosList.MaxCommentBottom = 0;
					backPosList.duplicateCount = 0;
				}//else
				
				dInterval = 0;
			}//if

			// A stack restarts from the edge once upDownViewTime seconds have passed since it
			// began or once it has grown past the area height.
			ts = viewTime - upStartTime;
			if ( ts.TotalMilliseconds / 1000 >= optionInfo.upDownViewTime || upPos >= ( backPosList.Bottom - backPosList.Top ) ) {
				upPos = 0;
			}//if
			ts = viewTime - downStartTime;
			if ( ts.TotalMilliseconds / 1000 >= optionInfo.upDownViewTime || bottomPos >= ( backPosList.Bottom - backPosList.Top ) ) {
				bottomPos = 0;
			}//if


			// Removing at i and decrementing i keeps the scan correct while the list shrinks.
			for ( int i=0; i < viewList.Count; i++ ) {
				if ( TerminateFlg ) {
					return;
				}//if

				RealiveComment comment = viewList[i];
				screenWidth = transForm.Width;

				switch ( comment.viewMode ) {
					case CommentViewMode.right2left:
						if ( optionInfo.commentShadow ) {
							interval = 0.15;
						}
						else {
							interval = 0.125;
						}
						//標準を512の大きさにする
						width = standard_width + comment.Width * 2;

						// Pixels moved per tick: with comment width 100, width 612, 0.125 s and
						// speed 100, this gives (int)(612*0.125/8) = 9, so the comment covers
						// about 612 px in 8 seconds.
						xposIncrement = (int)(width * interval/scroll_viewtime * (float)(optionInfo.commentSpeed) / 100);
						xpos = (comment.Left - xposIncrement);
						comment.Left = xpos;

						// A scroller is dropped only once its right edge has left the form.
						if ( (xpos + comment.Width) < 0 ) {
							viewList.RemoveAt( i );
							--i;
						}//if
						break;
					// Fixed comments do not move; they are dropped once they have been shown for
					// longer than upDownViewTime seconds.
					case CommentViewMode.topShift:
						ts = viewTime - comment.viewStartTime;
						interval = ts.TotalMilliseconds / 1000;
						if ( interval > optionInfo.upDownViewTime ) {
							comment.viewTopShift = false;
							viewList.RemoveAt( i );
							--i;
						}//if
						break;
					case CommentViewMode.bottomShift:
						ts = viewTime - comment.viewStartTime;
						interval = ts.TotalMilliseconds / 1000;
						if ( interval > optionInfo.upDownViewTime ) {
							comment.viewTopShift = false;
							viewList.RemoveAt( i );
							--i;
						}//if
						break;
				}//switch
			}//for

			// Pending comments that are NG or hidden are dropped; others wait until their time
			// falls into the window.
			for ( int i=0; i < commentList.Count; i++ ) {
				if ( TerminateFlg ) {
					return;
				}//if

				RealiveComment comment = commentList[i];

				// NG対象なら消す
				if ( comment.NGFlag ) {
					commentList.RemoveAt( i );
					--i;
					continue;
				}//if

				if ( !comment.viewFlag ) {
					commentList.RemoveAt( i );
					--i;
					continue;
				}//if
				
				//リライブコメントデータ(ファイルから取得)
				if ( comment.isInit ) {
					// Seconds since the comment's time; subclasses can override getLiveDate to
					// change the reference time.
					ts = viewTime - getLiveDate( comment );
					interval = ts.TotalMilliseconds / 1000;
					// 時間が来たら動作開始する
					if ( interval <= scroll_viewtime && interval >= min_range ) {
						// Inside [-0.5, 8] seconds the comment is placed where it would be had it
						// started on time: 2 seconds late with width 612 and speed 100 puts Left
						// at screenWidth - 153.
						screenWidth = transForm.Width;
						switch( comment.viewMode ) {
							case CommentViewMode.right2left:
								width = standard_width + comment.Width * 2;
								// width and scroll_viewtime are both int, so this division
								// truncates before the speed factor is applied (612/8 gives 76).
								speed = width / scroll_viewtime * (float)(optionInfo.commentSpeed) / 100;
								xposIncrement = (int)(width * interval/scroll_viewtime * (float)(optionInfo.commentSpeed) / 100);
								xpos = screenWidth - xposIncrement;
								comment.Left = xpos;

								// Assigns the comment a vertical lane, then records it so later
								// comments avoid it.
								backPosList.setCommentHeightPos( comment, speed );
								backPosList.addCommentPosition( comment, speed );
								
								if ( backPosList.MaxCommentBottom == 0 ) {
									// Subtracts the seconds the comment still needs to come fully
									// past the right edge, so the next decay waits for it.
									dInterval -= ( comment.Left-screenWidth+comment.Width )*scroll_viewtime/width*100/(float)optionInfo.commentSpeed;
								}//if
								
								if ( !comment.viewTopShift ) {
									comment.viewTopShift = true;
								}//if

								break;
							case CommentViewMode.topShift:
								comment.Left = (screenWidth-comment.Width)/2;
								// Top comments stack downward from upPos, each taking its height
								// plus 5 px.
								ypos = upPos;
								
								if ( upPos == 0 ) {
									upStartTime = viewTime;
								}//if
								
								// A y position past the bottom wraps back up by one area height,
								// and at the top it is clamped to the bottom, so that the comment
								// stays inside the form (the mirror of the bottom stacking below).
								while ( ypos > backPosList.Bottom - (comment.Height+5) ) {
									ypos -= ( backPosList.Bottom - backPosList.Top );
									if ( ypos < backPosList.Top ) {
										ypos = backPosList.Bottom - (comment.Height+5);
									}//if
								}//while
								
								// The stack height grows only the first time a comment is placed.
								if ( !comment.viewTopShift ) {
									upPos += comment.Height+5;
									comment.viewTopShift = true;
								}//if
								
								comment.Top = ypos;
								comment.viewStartTime = viewTime;
								break;
							case CommentViewMode.bottomShift:
								comment.Left =  ( screenWidth-comment.Width )/2;
								// Bottom comments stack upward from the bottom edge. A position
								// above the top wraps down by one area height, and if that lands
								// past the bottom limit it is clamped to the top.
								ypos = backPosList.Bottom - bottomPos - (comment.Height+5);
								
								if ( bottomPos == 0 ) {
									downStartTime = viewTime;
								}//if
								
								while ( ypos < backPosList.Top ) {
									ypos += (backPosList.Bottom - backPosList.Top);
									if ( ypos >= backPosList.Bottom - (comment.Height+5) ) {
										ypos = backPosList.Top;
									}//if
								}//while
								
								if ( !comment.viewTopShift ) {
									bottomPos += comment.Height+5;
									comment.viewTopShift = true;
								}//if
								
								comment.Top = ypos;
								comment.viewStartTime = viewTime;

								break;
						}//switch

						// The placed comment moves to viewList and leaves commentList in the same
						// tick.
						viewList.Add( comment );
						commentList.RemoveAt( i );
						--i;

					}//if
					else if ( interval > scroll_viewtime ) {
						// Comments more than 8 seconds old are discarded unplaced; those more than
						// half a second in the future stay for a later tick.
						commentList.RemoveAt( i );
						--i;
					}//if
				}//if
			}//for

			// Invalidate only queues a repaint; LabelPaint runs on the form thread under the
			// viewList lock.
			transForm.Invalidate();
		}//commentPosition


		public virtual DateTime getLiveDate( RealiveComment realiveComment )
		{
			return realiveComment.commentDate;
		}//getLiveDate

		/// <summary>
		/// If the new height is smaller than the lanes, they are rebuilt and on-screen comments are
		/// registered again; if it is larger, the lanes are only stretched, keeping their contents.
		/// </summary>
		public void changeBackPositionSize( int width, int height )
		{
			// The lanes and the lists are shared with the drawing thread.
			lock ( viewList ) {
				if ( backPosList != null ) {
					if ( backPosList.Bottom > height ) {
						resizeCommentPosition();
					}//if
					else {
						backPosList.Width = width;
						backPosList.Top = 0;
						backPosList.Bottom = height;
					}//else
				}//if
				else {
					resizeCommentPosition();
				}//else
			}//lock
		}//changeBackPositionSize(..)



		/// <summary>
		/// Rebuilds the lane list at the form's current size and resets both stacks. Scrolling
		/// comments keep their x position and are registered again at their new lanes, and fixed
		/// comments past their time are dropped.
		/// </summary>
		public virtual void resizeCommentPosition()
		{
			int xpos = 0;
			int screenWidth;
			int screenHeight = transForm.Height;
			int width;
			double interval;
			double speed;

			if ( TerminateFlg ) {
				return;
			}//if

			TimeSpan ts;
			
			// Resetting the stacks makes new fixed comments start again at the edges of the new
			// area.
			upPos = 0;
			bottomPos = 0;
			initBackCommentList();

			//リサイズ時のコメント並び替え。右向き立ちコメントはサイズの増減に沿って再配置されるため並び替えを行わない(サイズ変更時のみ再配置)
			for ( int i=0; i < viewList.Count; i++ ) {
				if ( TerminateFlg ) {
					return;
				}//if

				RealiveComment comment = viewList[i];
				screenWidth = transForm.Width;

				switch ( comment.viewMode ) {
					case CommentViewMode.right2left:
						// The comment stays where it is; only the drawing thread moves it.
						width = standard_width + comment.Width * 2;
						speed = width / scroll_viewtime * (float)(optionInfo.commentSpeed) / 100;
						xpos = comment.Left;

						//コメント欄の大きさの変更に対応する。
						backPosList.setCommentHeightPos( comment, speed );
						backPosList.addCommentPosition( comment, speed );

						if ( (xpos + comment.Width) < 0 ) {
							viewList.RemoveAt( i );
							--i;
						}//if
						break;
					case CommentViewMode.topShift:
						ts = viewTime - comment.viewStartTime;
						interval = ts.TotalMilliseconds / 1000;
						if ( interval > optionInfo.upDownViewTime ) {
							comment.viewTopShift = false;
							viewList.RemoveAt( i );
							--i;
						}//if
						break;
					case CommentViewMode.bottomShift:
						ts = viewTime - comment.viewStartTime;
						interval = ts.TotalMilliseconds / 1000;
						if ( interval > optionInfo.upDownViewTime ) {
							comment.viewTopShift = false;
							viewList.RemoveAt( i );
							--i;
						}//if
						break;
				}//switch
			}//for

			if ( transForm.Visible ) {
				transForm.Invalidate();
			}//if

		}//resizeCommentPosition

		/// <summary>
		/// Lanes always span the full form height, starting at 0.
		/// </summary>
		protected void initBackCommentList() {

			int top = 0;
			int bottom = transForm.Height;

			backPosList = new CommentBackPositionList( transForm.Width, top, bottom );
		}



		#region 新ｺﾒﾝﾄﾍﾟｰｼﾞ用



		/// <summary>
		/// コメント表示画面にコメントを表示
		/// </summary>
		/// <param name="e">コメント画像描画の際のイベント</param>
		public void LabelPaint( PaintEventArgs e )
		{
			// One black brush serves every shadow in this paint; a new colour brush is made and
			// disposed for each comment drawn.
			SolidBrush brush,
						blackBrush = new SolidBrush( Color.Black );

			// The drawing thread adds and removes comments of viewList, so it is read under its lock.
			lock ( viewList ) {
				for ( int i = 0; i < viewList.Count; i++ ) {
					RealiveComment label = viewList[ i ];
					// Scrolling and fixed comments go through the same overlap test and drawing;
					// NG, hidden and empty comments are skipped.
					if ( !label.NGFlag && label.viewFlag && label.viewMode == CommentViewMode.right2left && label.Text != "" ) {
						// Draws a comment only if its box overlaps the clip rectangle on both
						// axes: either its left or top edge lies inside the clip, or the clip's
						// left or top edge lies inside the comment.
						if ( ( ( label.Left >= e.ClipRectangle.Left && label.Left <= e.ClipRectangle.Right ) ||
							   ( e.ClipRectangle.Left >= label.Left && e.ClipRectangle.Left <= label.Left + label.Width ) ) &&
							 ( ( label.Top >= e.ClipRectangle.Top && label.Top <= e.ClipRectangle.Bottom ) ||
							   ( e.ClipRectangle.Top >= label.Top && e.ClipRectangle.Top <= label.Top + label.Height )
							 ) ) {
							 
							// The shadow is drawn first, 2 px down and right, so the text is
							// painted over it.
							if ( optionInfo.commentShadow ) {
								e.Graphics.DrawString( label.Text, label.Font, blackBrush, label.Left + 2, label.Top + 2 );
							}//if

							brush = new SolidBrush( label.ForeColor );
							e.Graphics.DrawString( label.Text, label.Font, brush, label.Left, label.Top );
							brush.Dispose();
						}//if
					}//if
					else if ( !label.NGFlag && label.viewFlag && ( label.viewMode == CommentViewMode.topShift || label.viewMode == CommentViewMode.bottomShift ) && label.Text != "" ) {
						if ( ( ( label.Left >= e.ClipRectangle.Left && label.Left <= e.ClipRectangle.Right ) ||
						       ( e.ClipRectangle.Left >= label.Left && e.ClipRectangle.Left <= label.Left + label.Width ) ) &&
						     ( ( label.Top >= e.ClipRectangle.Top && label.Top <= e.ClipRectangle.Bottom ) ||
						       ( e.ClipRectangle.Top >= label.Top && e.ClipRectangle.Top <= label.Top + label.Height )
						     ) ) {
							if ( optionInfo.commentShadow ) {
								e.Graphics.DrawString( label.Text, label.Font, blackBrush, label.Left + 2, label.Top + 2 );
							}//if

							brush = new SolidBrush( label.ForeColor );
							e.Graphics.DrawString( label.Text, label.Font, brush, label.Left, label.Top );
							brush.Dispose();
						}//if
					}//else if
				}//for
			}//lock
			blackBrush.Dispose();
		}//LabelPaint(..)


		/// <summary>
		/// フォームサイズ変更時に呼び出される
		/// </summary>
		public void TransFormResize( object sender, System.EventArgs e )
		{
			// Same size logic as changeBackPositionSize, but it uses the form's size; the form is
			// then repositioned outside the lock.
			lock ( viewList ) {
				if ( backPosList != null ) {
					if ( transForm.Height < backPosList.Bottom ) {
						resizeCommentPosition();
					}//if
					else {
						backPosList.Width = transForm.Width;
						backPosList.Top = 0;
						backPosList.Bottom = transForm.Height;
					}//else
				}//if
				else {
					resizeCommentPosition();
				}//else
			}//lock

			DalvoDex.overlay.utils.TransUtils.setDiffRectInfo( transForm, realiveHistory.realiveInfo.appInfo );//transFormの位置を調節
		}//TransFormResize(..)
		#endregion
	}//RealiveViewWorker


	/// <summary>
	/// 途中からのリライブなど、データをビューワだけでなくスライド画像生成などにも送信する必要がある際に使用する。
	/// </summary>
	public class RealiveWorkerList
	{
		/// <summary>
		/// Holds RealiveWorker instances, not RealiveViewWorker ones; the indexer and Count go
		/// straight to the list.
		/// </summary>
		List<RealiveWorker> workerList;

		public RealiveWorker this[int nIndex]
		{
			get { return workerList[nIndex]; }
			set { workerList[nIndex] = value; }
		}

		public int Count
		{
			get { return workerList.Count; }
		}


		public RealiveWorkerList()
		{
			workerList = new List<RealiveWorker>();
		}


		public void init()
		{
		}


		public void Add( RealiveWorker worker )
		{
			workerList.Add( worker );
		}


		public void Remove( RealiveWorker worker )
		{
			workerList.Remove( worker );
		}


		public void Clear()
		{
			workerList.Clear();
		}


		/// <summary>
		/// Each doEnd blocks until that worker's threads have stopped, and only then is its form
		/// closed, so the workers shut down one after another.
		/// </summary>
		public void AllEnd()
		{
			foreach ( RealiveWorker worker in workerList ) {
				worker.doEnd();
				worker.transForm.Close();
			}//foreach
		}
	}//RealiveWorkerList
}
