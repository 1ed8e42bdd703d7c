/*
 * Describes one block of space taken by a scrolling comment: a vertical band from Top to Bottom
 * and a horizontal span from First to Position, moving left at Velocity.
 */
using System.Windows.Forms;

using DalvoDex.overlay.data;
using DalvoDex.overlay.utils;
using DalvoDex.overlay.lib.data;

namespace DalvoDex.overlay.core
{
	public class CommentBackPosition
	{
		public int Top { get; set; }
		public int Bottom { get; set; }
		public int First { get; set; }
		public int Position { get; set; }
		public double Velocity { get; set; }
		public double collision { get; set; }
		public RealiveComment comment { get; set; }

		public CommentBackPosition()
		{
			First = 0;
			Position = 0;
			Top = 0;
			Bottom = 0;
			Velocity = 0;
			collision = 0;
			comment = null;
		}

		/// <summary>
		/// Computed in integers before conversion. Example: span 100..300 and band 10..40 give
		/// 6000.
		/// </summary>
		public double area()
		{
			return (Position - First) * (Bottom - Top);
		}
	}

}
