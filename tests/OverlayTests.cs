/*
 * Tests how comments are set up for display and placed on screen. NicoComment and NichComment turn
 * a post's command or mail field into a view mode, a colour and a font size, and hide art posts
 * when the option asks. CommentBackPositionList is used the way the view worker uses it, choosing
 * a row and then recording it, to check that scrolling comments don't overlap. The last test makes
 * a view worker, ends it without starting it and checks that the history is no longer marked live.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using DalvoDex.overlay.core;
using DalvoDex.overlay.data;
using DalvoDex.overlay.NicoLiveAPI;
using Quarivex.lib.lib2ch;
using Xunit;

namespace DalvoDex.overlay.Tests
{
	public class OverlayTests
	{
		[Fact]
		public void NicoCommandGivesPlaceColourAndSize()
		{
			OptionInfo options = new OptionInfo();
			options.commentColor = "cyan";

			// The command holds the anonymous, position, colour and size words at once; red wins
			// over the options' cyan.
			NicoComment big = new NicoComment( new NicoLiveComment { no = 1, date = DateTime.Now, mail = "184 shita red big", text = "hello" }, null, options, null );
			big.init();
			Assert.True( big.isInit );
			Assert.Equal( CommentViewMode.Bottom, big.viewMode );
			Assert.Equal( Color.FromArgb( 255, 0, 0 ).ToArgb(), big.ForeColor.ToArgb() );
			Assert.Equal( (float)options.largeSize, big.Font.Size );
			Assert.True( big.Width > 0 && big.Height > 0 );

			// No colour in the command: the options' colour; "small" picks the small size.
			NicoComment small = new NicoComment( new NicoLiveComment { no = 2, date = DateTime.Now, mail = "ue small", text = "hello" }, null, options, null );
			small.init();
			Assert.Equal( CommentViewMode.Top, small.viewMode );
			Assert.Equal( Color.FromArgb( 0, 255, 255 ).ToArgb(), small.ForeColor.ToArgb() );
			Assert.Equal( (float)options.smallSize, small.Font.Size );
			Assert.True( small.Height < big.Height );
		}

		/// <summary>
		/// sage alone scrolls, while shita decides the place even when sage is also present.
		/// </summary>
		[Theory]
		[InlineData( "ue", CommentViewMode.Top )]
		[InlineData( "sage shita", CommentViewMode.Bottom )]
		[InlineData( "sage", CommentViewMode.Scroll )]
		public void NichMailGivesPlace( string mail, CommentViewMode expected )
		{
			// The newline in the message is shown as a space.
			NichComment comment = new NichComment( new ArticleInfo { no = 1, mail = mail, date = DateTime.Now, message = "a\nb" }, new OptionInfo(), null );
			comment.init();
			Assert.Equal( expected, comment.viewMode );
			Assert.Equal( "a b", comment.Text );
		}

		[Fact]
		public void AAPostHiddenOnlyWhenOptionSet()
		{
			OptionInfo options = new OptionInfo();
			// Two art characters with a threshold of four: aa holds four of them, fewer only two.
			options.realive.AAChars = "│─";
			options.realive.LeastAACharCount = 4;
			options.realive.NotVisibleAAFlag = true;
			ArticleInfo aa = new ArticleInfo { no = 1, mail = "", date = DateTime.Now, message = "│─\n─│" };
			ArticleInfo fewer = new ArticleInfo { no = 2, mail = "", date = DateTime.Now, message = "│─ text" };

			// viewFlag is read right after construction, without init, so the art check happens
			// when the comment is built.
			Assert.False( new NichComment( aa, options, null ).viewFlag );
			Assert.True( new NichComment( fewer, options, null ).viewFlag );
			options.realive.NotVisibleAAFlag = false;
			Assert.True( new NichComment( aa, options, null ).viewFlag );
		}

		[Fact]
		public void ScrollingCommentsArePlacedOffEachOther()
		{
			// As the view worker places a scrolling comment: pick the row, then record it.
			CommentBackPositionList backPosList = new CommentBackPositionList( 640, 0, 480 );
			List<RealiveComment> placed = new List<RealiveComment>();
			for ( int i = 0; i < 6; i++ ) {
				RealiveComment comment = new RealiveComment( new OptionInfo(), null );
				comment.Width = 200;
				comment.Height = 30;
				// Each comment starts 10 pixels further left than the one before, so all of them
				// overlap horizontally and must be kept apart by row.
				comment.Left = 640 - 10 * i;
				// For width 200 this is (512 + 400) / 8 = 114 in integer arithmetic.
				double speed = ( 512 + comment.Width * 2 ) / 8;
				Assert.True( backPosList.setCommentHeightPos( comment, speed ) );
				backPosList.addCommentPosition( comment, speed );
				// Moves the recorded comments on before the next one is placed.
				backPosList.move( 0.125 );
				placed.Add( comment );
			}

			for ( int i = 0; i < placed.Count; i++ ) {
				Assert.True( placed[i].Top >= 0 && placed[i].Top + placed[i].Height <= 480 );
				for ( int j = i + 1; j < placed.Count; j++ ) {
					// The inequalities are strict, so rows that only touch also count as
					// overlapping.
					bool apart = placed[i].Top + placed[i].Height < placed[j].Top || placed[j].Top + placed[j].Height < placed[i].Top;
					Assert.True( apart, "comments " + i + " and " + j + " overlap" );
				}
			}
		}

		[Fact]
		public void TallCommentAvoidsBandInsideItsRows()
		{
			// A short comment scrolls on rows 10-30; a taller one entering over it from row 5
			// covers those rows wholly and must go below.
			CommentBackPositionList backPosList = new CommentBackPositionList( 640, 0, 480 );
			RealiveComment shortOne = new RealiveComment( new OptionInfo(), null ) { Width = 200, Height = 20, Left = 400, Top = 10 };
			backPosList.addCommentPosition( shortOne, 100 );
			RealiveComment tall = new RealiveComment( new OptionInfo(), null ) { Width = 200, Height = 40, Left = 440 };
			// tall starts 40 pixels to the right of shortOne's left edge and moves at the same
			// speed.
			backPosList.setCommentHeightPos( tall, 100 );
			Assert.True( tall.Top > 30, "placed at " + tall.Top );
		}

		[Fact]
		public void SessionEndedBeforeStartEnds()
		{
			// As the engine does when the first thread dialog is cancelled: made, never started, ended.
			RealiveInfo info = new RealiveInfo();
			info.liveMedia.media = LiveMediaEnum.Twitter;
			RealiveHistory history = new RealiveHistory { realiveInfo = info, optionInfo = new OptionInfo(), isRealive = true };
			// CreateWorker is given a Twitter session and a transparent form running on its own UI
			// thread.
			RealiveViewWorker worker = RealiveViewWorker.CreateWorker( history, Ui.Run( () => new TransForm() ), new IniFileInfo() );
			worker.doEnd();
			// Ending the worker clears isRealive even though run was never started.
			Assert.False( history.isRealive );
		}
	}
}
