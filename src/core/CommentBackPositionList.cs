/*
 * Chooses vertical positions for comments that scroll leftwards across an area of given width, top
 * and bottom, and tracks the bands already taken. setCommentHeightPos tries candidate tops below
 * the last placed comment, then from the top. It scores each candidate by predicted and present
 * overlap with stored bands, and takes the first free slot or else the lowest-scoring one.
 * addCommentPosition then records the placed comment, splitting existing bands that it covers only
 * in part. move shifts every band left by the elapsed time and drops bands that have gone off the
 * left edge or are near it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;

using DalvoDex.overlay.data;
using DalvoDex.overlay.utils;
using DalvoDex.overlay.lib.data;

namespace DalvoDex.overlay.core
{
	public class CommentBackPositionList
	{
		/// <summary>
		/// Holds the occupied bands. addCommentPosition inserts the new pieces next to the band
		/// they touched.
		/// </summary>
		public List<CommentBackPosition> BackPositions { get; private set; }
		/// <summary>
		/// Gives the bottom of the last placed comment, measured from Top. The next scan starts 5
		/// pixels below it.
		/// </summary>
		public int MaxCommentBottom { get; set; }
		public int Bottom { get; set; }
		public int Top { get; set; }
		public int Width { get; set; }
		/// <summary>
		/// Rises by 2 on each crowded placement and falls by 1 on each free one. While it is
		/// positive, the first scan moves in half-comment steps.
		/// </summary>
		public int duplicateCount { get; set; }

		public CommentBackPositionList(int width, int top, int bottom)
		{
			BackPositions = new List<CommentBackPosition>();
			MaxCommentBottom = 0;
			Top = top;
			Bottom = bottom;
			Width = width;
			duplicateCount = 0;
		}

		/// <summary>
		/// Sets only com.Top; the caller records the band through addCommentPosition. Returns true
		/// when a collision-free slot was found, and false when com.Top fell back to the
		/// least-colliding slot or was stacked or wrapped.
		/// </summary>
		public bool setCommentHeightPos(RealiveComment com, double velocity)
		{
			bool ret = true;
			int minTop = -1;
			int minCollisionTop = -1;
			double minCollision = -1;

			CommentBackPosition comBack = createCommentBackPosition(com, velocity);

			// Leaves a 5-pixel gap below the previous comment. Example: Top 0, MaxCommentBottom 40
			// and Height 20 give a first candidate of 45..65.
			comBack.Top = Top + MaxCommentBottom + 5;
			comBack.Bottom = comBack.Top + com.Height;
			int startTop = comBack.Top;
			int plusCount = 0;

			// A candidate whose bottom reaches Bottom is never tried, so a comment taller than the
			// area is never placed by either scan.
			while (comBack.Bottom < Bottom)
			{
				bool minFlag = true;
				double collision = 0;

				for (int i = BackPositions.Count - 1; i >= 0; i--)
				{
					CommentBackPosition backPosition = BackPositions[i];
					if (checkVerticalPosition(comBack, backPosition))
					{
						double checkedCollision = checkCollision(comBack, backPosition);
						if (checkedCollision > 0)
						{
							// The overlap area is weighted by 100. The score also adds the overlap
							// relative to the band's size, ten times the band's own collision
							// value, and the band's area, so larger bands cost more.
							collision += checkedCollision * 100 + ((10000 * checkedCollision) / backPosition.area()) + backPosition.collision * 10 + backPosition.area();
						}

						int currentCollisionArea = currentCollision(comBack, backPosition);
						if (currentCollisionArea > 0)
						{
							collision += currentCollisionArea * 100 + ((10000.0 * currentCollisionArea) / backPosition.area()) + backPosition.collision * 10 + backPosition.area();
						}
					}
				}

				// Any positive score marks the slot as taken. The lowest score over both scans is
				// remembered as the fallback.
				if (collision > 0)
				{
					if (minCollision > collision || minCollision == -1)
					{
						minCollisionTop = comBack.Top;
						minCollision = collision;
					}
					minFlag = false;
				}

				if (minFlag)
				{
					minTop = comBack.Top;
					break;
				}

				// Example: Height 20 gives alternating steps of 12 and 13, so every two steps
				// still move a full 25 pixels.
				if (duplicateCount > 0)
				{
					if (plusCount == 0)
					{
						plusCount = (com.Height + 5) / 2;
						comBack.Top += plusCount;
					}
					else
					{
						plusCount = com.Height + 5 - plusCount;
						comBack.Top += plusCount;
						plusCount = 0;
					}
				}
				else
				{
					comBack.Top += (com.Height + 5);
				}
				comBack.Bottom = comBack.Top + com.Height;
			}

			// The second scan starts at the top and stops before the first scan's starting point.
			// It always uses half steps.
			if (minTop == -1)
			{
				comBack.Top = Top + 5;
				comBack.Bottom = comBack.Top + com.Height;
				int incr = 0;

				while (comBack.Top < startTop && comBack.Bottom < Bottom)
				{
					bool minFlag = true;
					double collision = 0;

					for (int i = BackPositions.Count - 1; i >= 0; i--)
					{
						CommentBackPosition backPosition = BackPositions[i];
						if (checkVerticalPosition(comBack, backPosition))
						{
							double checkedCollision = checkCollision(comBack, backPosition);
							if (checkedCollision > 0)
							{
								collision += checkedCollision * 100 + ((10000 * checkedCollision) / backPosition.area()) + backPosition.collision * 10 + backPosition.area();
							}

							int currentCollisionArea = currentCollision(comBack, backPosition);
							if (currentCollisionArea > 0)
							{
								collision += currentCollisionArea * 100 + ((10000.0 * currentCollisionArea) / backPosition.area()) + backPosition.collision * 10 + backPosition.area();
							}
						}
					}

					if (collision > 0)
					{
						if (minCollision > collision || minCollision == -1)
						{
							minCollisionTop = comBack.Top;
							minCollision = collision;
						}
						minFlag = false;
					}

					if (minFlag)
					{
						minTop = comBack.Top;
						break;
					}

					if (incr == 0)
					{
						incr = (com.Height + 5) / 2;
						comBack.Top += incr;
					}
					else
					{
						incr = com.Height + 5 - incr;
						comBack.Top += incr;
						incr = 0;
					}
					comBack.Bottom = comBack.Top + com.Height;
				}

			}


			// When no candidate scored at all, the comment is stacked under the last one and
			// wrapped to the top if it would pass Bottom.
			if (minTop == -1)
			{
				if (minCollisionTop == -1)
				{
					com.Top = Top + MaxCommentBottom + 5;
					if (com.Top + com.Height > Bottom)
					{
						com.Top = Top + 5;
						MaxCommentBottom = 0;
					}
				}
				else
				{
					com.Top = minCollisionTop;
					MaxCommentBottom = com.Top + com.Height - Top;
				}

				// Crowding raises the half-step count by two; each clean placement lowers it by
				// one, down to zero.
				duplicateCount += 2;
				ret = false;
			}
			else
			{
				com.Top = minTop;
				MaxCommentBottom = com.Top + com.Height - Top;
				if (duplicateCount > 0)
				{
					duplicateCount--;
				}
			}

			// Subtracts Bottom once so that the next scan start falls back inside the area.
			if (MaxCommentBottom >= Bottom)
			{
				MaxCommentBottom = MaxCommentBottom - Bottom;
			}
			return ret;
		}

		/// <summary>
		/// Returns the area where the two rectangles overlap right now, or 0 when their spans do
		/// not meet or the intersection is negative. Example: spans 100..300 and 250..400 with
		/// bands 10..40 and 30..60 give (300-250)*(40-30)=500.
		/// </summary>
		private int currentCollision(CommentBackPosition comBack, CommentBackPosition backPosition)
		{
			bool bCollision = true;

			int first = backPosition.First;
			int position = backPosition.Position;
			int top = backPosition.Top;
			int bottom = backPosition.Bottom;

			if (comBack.First > backPosition.First)
			{
				first = comBack.First;
			}
			if (comBack.Position < backPosition.Position)
			{
				position = comBack.Position;
			}
			if (comBack.Top > backPosition.Top)
			{
				top = comBack.Top;
			}
			if (comBack.Bottom < backPosition.Bottom)
			{
				bottom = comBack.Bottom;
			}

			if (comBack.First > backPosition.Position)
			{
				bCollision = false;
			}
			if (comBack.Position < backPosition.First)
			{
				bCollision = false;
			}

			int collision = 0;
			if (bCollision)
			{
				collision = (position - first) * (bottom - top);
				if (collision < 0)
				{
					collision = 0;
				}
			}

			return collision;
		}

		/// <summary>
		/// Predicts the overlap as both spans move left at their own speeds, with each time being a
		/// distance divided by a velocity. lInTime and lOutTime are when the new comment's left
		/// edge meets the band's left and right edges. The result is the predicted overlap width
		/// times the vertical overlap.
		/// </summary>
		private double checkCollision(CommentBackPosition comBack, CommentBackPosition backPosition)
		{
			double comBackEnt = 0;
			double comBackOut = 0;
			double backPositionOut = 0;

			double comBackInTime = comBack.First / comBack.Velocity;
			double backPositionInTime = backPosition.First / backPosition.Velocity;
			double backPositionOutTime = backPosition.Position / backPosition.Velocity;

			double lOutTime = -1;
			double lInTime = -1;

			// Returns 0 when the new comment's left edge needs at least as long to reach x=0 as
			// the band's right edge does.
			if (comBackInTime < backPositionOutTime)
			{
				if (comBack.Velocity != backPosition.Velocity)
				{
					lInTime = (comBack.First - backPosition.First) / (comBack.Velocity - backPosition.Velocity);
					lOutTime = (comBack.First - backPosition.Position) / (comBack.Velocity - backPosition.Velocity);
				}
				else
				{
					// Equal speeds keep the gap constant, so the two overlap only if an edge of
					// the new comment already lies within the band's span.
					if (comBack.First >= backPosition.First && comBack.First <= backPosition.Position ||
						comBack.Position >= backPosition.First && comBack.Position <= backPosition.Position)
					{
						lInTime = 0;
						lOutTime = 0;
					}
				}

				if (lInTime >= 0)
				{
					if (lInTime <= backPositionInTime)
					{
						comBackEnt = comBack.First - comBack.Velocity * lInTime;
						backPositionOut = backPosition.Position - backPosition.Velocity * lInTime;
						comBackOut = comBack.Position - comBack.Velocity * lInTime;
						if (comBackOut < backPositionOut)
						{
							backPositionOut = comBackOut;
						}
					}
					else if (lOutTime >= 0 && lOutTime <= comBackInTime)
					{
						comBackEnt = 0;
						backPositionOut = backPosition.Position - backPosition.Velocity * comBackInTime;
						comBackOut = comBack.Position - comBack.Velocity * comBackInTime;
						if (comBackOut < backPositionOut)
						{
							backPositionOut = comBackOut;
						}
					}
					else
					{
						comBackEnt = 0;
						backPositionOut = 0;
					}
				}
				else
				{
					if (lOutTime >= 0 && lOutTime <= comBackInTime)
					{
						comBackEnt = 0;
						backPositionOut = backPosition.Position - backPosition.Velocity * comBackInTime;
						comBackOut = comBack.Position - comBack.Velocity * comBackInTime;
						if (comBackOut < backPositionOut)
						{
							backPositionOut = comBackOut;
						}
					}
					else
					{
						comBackEnt = 0;
						backPositionOut = 0;
					}
				}
			}
			else
			{
				return 0;
			}

			int overlapTop = backPosition.Top;
			if (comBack.Top > backPosition.Top)
			{
				overlapTop = comBack.Top;
			}
			int overlapBottom = backPosition.Bottom;
			if (comBack.Bottom < backPosition.Bottom)
			{
				overlapBottom = comBack.Bottom;
			}
			return (backPositionOut - comBackEnt) * (overlapBottom - overlapTop);
		}

		/// <summary>
		/// True when either vertical edge of the comment lies inside the band, or the band lies
		/// inside the comment, edges included.
		/// </summary>
		private bool checkVerticalPosition(CommentBackPosition comBack, CommentBackPosition backPosition)
		{
			bool checkFlag = false;
			if (comBack.Top >= backPosition.Top && comBack.Top <= backPosition.Bottom)
			{
				checkFlag = true;
			}

			if (comBack.Bottom >= backPosition.Top && comBack.Bottom <= backPosition.Bottom)
			{
				checkFlag = true;
			}

			if (backPosition.Top >= comBack.Top && backPosition.Top <= comBack.Bottom)
			{
				checkFlag = true;
			}

			return checkFlag;
		}

		/// <summary>
		/// Records a placed comment at the com.Top chosen by setCommentHeightPos, searching the
		/// list from index 0.
		/// </summary>
		public void addCommentPosition(RealiveComment com, double velocity)
		{
			CommentBackPosition comBack = createCommentBackPosition(com, velocity);
			addCommentPosition(0, com, comBack);
		}

		private CommentBackPosition createCommentBackPosition(RealiveComment com, double velocity)
		{
			CommentBackPosition comBack = new CommentBackPosition();
			comBack.Velocity = velocity;
			comBack.Top = com.Top;
			comBack.Bottom = com.Top + com.Height;
			comBack.First = com.Left;
			comBack.Position = com.Left + com.Width;
			return comBack;
		}

		/// <summary>
		/// Finds the first band from startIndex that vertically touches the new one, and appends
		/// the new band if there is none. Otherwise the touched band takes the new comment's span
		/// over the shared rows, and the old band's leftover rows are kept as separate pieces. Rows
		/// of the new band above or below are placed by recursing past the inserted pieces.
		/// </summary>
		private void addCommentPosition(int startIndex, RealiveComment com, CommentBackPosition comBack)
		{
			int checkIndex = -1;
			CommentBackPosition inCommentBackPosition = null;
			CommentBackPosition outCommentBackPosition = null;
			CommentBackPosition betweenCommentBackPosition = null;
			CommentBackPosition betweenCommentBackPosition2 = null;
			for (int i = startIndex; i < BackPositions.Count; i++)
			{
				CommentBackPosition backPosition = BackPositions[i];
				bool checkVerticalFlag = false;
				if (comBack.Top >= backPosition.Top && comBack.Top <= backPosition.Bottom)
				{
					checkVerticalFlag = true;
				}
				if (comBack.Bottom >= backPosition.Top && comBack.Bottom <= backPosition.Bottom)
				{
					checkVerticalFlag = true;
				}
				if (backPosition.Top >= comBack.Top && backPosition.Top <= comBack.Bottom)
				{
					checkVerticalFlag = true;
				}

				if (checkVerticalFlag)
				{
					checkIndex = i;
					break;
				}
			}

			if (checkIndex == -1)
			{
				BackPositions.Add(comBack);
			}
			else
			{
				CommentBackPosition backPosition = BackPositions[checkIndex];
				int cTop = backPosition.Top;
				int cBottom = backPosition.Bottom;

				// When an overlap is predicted, both bands are kept: the new one is inserted right
				// after the touched band instead of replacing it.
				if (checkCollision(comBack, backPosition) > 0)
				{
					if (checkIndex + 1 < BackPositions.Count)
					{
						BackPositions.Insert(checkIndex + 1, comBack);
					}
					else
					{
						BackPositions.Add(comBack);
					}
					return;
				}

				// Example: band 10..50 and comment 30..40 give a piece 10..29 inserted before, the
				// band cut to 30..40 with the new span, and a piece 41..50 after it.
				if (comBack.Top < backPosition.Top)
				{
					inCommentBackPosition = new CommentBackPosition();
					inCommentBackPosition.Top = comBack.Top;
					inCommentBackPosition.Bottom = backPosition.Top - 1;
					inCommentBackPosition.Velocity = comBack.Velocity;
					inCommentBackPosition.First = comBack.First;
					inCommentBackPosition.Position = comBack.Position;
				}
				else if (comBack.Top > backPosition.Top)
				{
					betweenCommentBackPosition = new CommentBackPosition();
					betweenCommentBackPosition.Top = backPosition.Top;
					betweenCommentBackPosition.Bottom = comBack.Top - 1;
					betweenCommentBackPosition.Position = backPosition.Position;
					betweenCommentBackPosition.First = backPosition.First;
					betweenCommentBackPosition.Velocity = backPosition.Velocity;
					cTop = comBack.Top;
				}

				if (comBack.Bottom > backPosition.Bottom)
				{
					outCommentBackPosition = new CommentBackPosition();
					outCommentBackPosition.Top = backPosition.Bottom + 1;
					outCommentBackPosition.Bottom = comBack.Bottom;
					outCommentBackPosition.Velocity = comBack.Velocity;
					outCommentBackPosition.First = comBack.First;
					outCommentBackPosition.Position = comBack.Position;
				}
				else if (comBack.Bottom < backPosition.Bottom)
				{
					betweenCommentBackPosition2 = new CommentBackPosition();
					betweenCommentBackPosition2.Top = comBack.Bottom + 1;
					betweenCommentBackPosition2.Bottom = backPosition.Bottom;
					betweenCommentBackPosition2.First = backPosition.First;
					betweenCommentBackPosition2.Position = backPosition.Position;
					betweenCommentBackPosition2.Velocity = backPosition.Velocity;
					cBottom = comBack.Bottom;
				}

				if (betweenCommentBackPosition != null)
				{
					BackPositions.Insert(checkIndex, betweenCommentBackPosition);
					checkIndex = checkIndex + 1;
				}
				if (betweenCommentBackPosition2 != null)
				{
					if (checkIndex + 1 < BackPositions.Count)
					{
						BackPositions.Insert(checkIndex + 1, betweenCommentBackPosition2);
					}
					else
					{
						BackPositions.Add(betweenCommentBackPosition2);
					}
				}

				if (cTop <= cBottom)
				{
					backPosition.Top = cTop;
					backPosition.Bottom = cBottom;
					backPosition.Velocity = comBack.Velocity;
					backPosition.First = comBack.First;
					backPosition.Position = comBack.Position;

					BackPositions[checkIndex] = backPosition;
				}

				// The leftover pieces of the new band continue the search after the replaced band
				// and any piece inserted after it.
				if (inCommentBackPosition != null)
				{
					if (betweenCommentBackPosition2 != null)
					{
						addCommentPosition(checkIndex + 2, com, inCommentBackPosition);
					}
					else
					{
						addCommentPosition(checkIndex + 1, com, inCommentBackPosition);
					}
				}
				if (outCommentBackPosition != null)
				{
					if (betweenCommentBackPosition2 != null)
					{
						addCommentPosition(checkIndex + 2, com, outCommentBackPosition);
					}
					else
					{
						addCommentPosition(checkIndex + 1, com, outCommentBackPosition);
					}
				}
			}
		}

		/// <summary>
		/// Moves each band left by velocity times seconds, cut to whole pixels. Example: velocity
		/// 120 and dSec 0.1 move it 12 pixels.
		/// </summary>
		public void move(double dSec)
		{
			for (int i = 0; i < BackPositions.Count; i++)
			{
				CommentBackPosition backPosition = BackPositions[i];

				int calcDistance = (int)(backPosition.Velocity * dSec);
				backPosition.First -= calcDistance;
				backPosition.Position -= calcDistance;

				// After a removal, stepping i back revisits the item that moved into this slot.
				if (backPosition.Position < 0)
				{
					BackPositions.Remove(backPosition);
					i--;
					continue;
				}

				// Also drops a band whose right edge is under a second from x=0 or inside the left
				// fifth of Width, unless its collision value is nonzero. With Width 1000, that
				// means a right edge at 200 or less.
				if ((backPosition.Position / backPosition.Velocity) < 1 || backPosition.Position <= (Width / 5))
				{
					if (backPosition.collision == 0)
					{
						BackPositions.Remove(backPosition);
						i--;
					}
				}
			}
		}

		private void TestConsole(CommentBackPosition comBack, string Mode)
		{
			StringBuilder str = new StringBuilder();
			str.Append(Mode).Append(".Top=").Append(comBack.Top);
			str.Append(",Bottom=").Append(comBack.Bottom);
			str.Append(".First=").Append(comBack.First);
			str.Append(".Position=").Append(comBack.Position);
			str.Append(".Velocity=").Append(comBack.Velocity);
		}

	}
}
