/*
 * Shrinks a stream of signature points. Leading and repeated pen-up markers are dropped, a stroke
 * that starts where the previous one ended is joined to it, and runs of points in the same
 * direction collapse to their end point. The output ends with a pen-up marker unless it is empty.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace MsrLib.SigCap
{
	public static class SigCapDataNormalizer
	{
		private static int GetCapacityHint<T>(IEnumerable<T> e)
		{
			if (e is ICollection<T>)
			{
				return ((ICollection<T>)e).Count;
			}
			if (e is ICollection)
			{
				return ((ICollection)e).Count;
			}
			return 0;
		}

		private static int Gcd(int a, int b)
		{
			return _Gcd(Math.Abs(a), Math.Abs(b));
		}

		private static int _Gcd(int a, int b)
		{
			if (a > b)
			{
				int tmp = a;
				a = b;
				b = tmp;
			}
			if (a != 0)
			{
				return _Gcd(a, b % a);
			}
			return b;
		}

		private static int reduce(ref int x, ref int y)
		{
			int gcd = Gcd(x, y);
			x /= gcd;
			y /= gcd;
			return gcd;
		}

		private static bool can_merge_lines(int dx1, int dy1, int dx2, int dy2)
		{
			if (dx1 == dx2 && dy1 == dy2)
			{
				return true;
			}
			// Zero vectors are rejected before reduce, which would otherwise divide by a gcd of 0.
			if ((dx1 == 0 && dy1 == 0) || (dx2 == 0 && dy2 == 0))
			{
				return false;
			}
			// Reducing by the gcd compares directions: 2,4 and 1,2 both become 1,2. Signs are
			// kept, so opposite directions do not merge.
			reduce(ref dx1, ref dy1);
			reduce(ref dx2, ref dy2);
			if (dx1 == dx2 && dy1 == dy2)
			{
				return true;
			}
			return false;
		}

		public static SigCapPoint[] NormalizeDataPoints(IEnumerable<SigCapPoint> points)
		{
			List<SigCapPoint> list = new List<SigCapPoint>();
			list.Capacity = GetCapacityHint(points);
			int lastX = 0;
			int lastY = 0;
			int lastDx = 0;
			int lastDy = 0;
			bool atStrokeStart = true;
			foreach (SigCapPoint point in points)
			{
				if (atStrokeStart && point.IsPenUp)
				{
					continue;
				}
				int x = point.X;
				int y = point.Y;
				int dx = x - lastX;
				int dy = y - lastY;
				if (!point.IsPenUp && dx == 0 && dy == 0 && list.Count > 0)
				{
					// A pen-down point at the previous end position, right after a pen-up, removes
					// that pen-up and continues the old stroke.
					if (atStrokeStart)
					{
						list.RemoveAt(list.Count - 1);
						atStrokeStart = false;
					}
					lastDx = (lastDy = 0);
					continue;
				}
				if (point.IsPenUp)
				{
					// A pen-up keeps the last pen-down position as the reference point, so the
					// start of the next stroke is compared with where the pen was lifted.
					x = lastX;
					y = lastY;
					dx = (dy = 0);
				}
				else if (!atStrokeStart && list.Count >= 2 && can_merge_lines(dx, dy, lastDx, lastDy))
				{
					// For example, with 0,0 then 2,1 then 4,2, the third point runs in the same
					// direction as the segment before it, so 2,1 is replaced by 4,2.
					list[list.Count - 1] = new SigCapPoint((short)x, (short)y);
					lastX = x;
					lastY = y;
					continue;
				}
				list.Add(point);
				lastX = x;
				lastY = y;
				lastDx = dx;
				lastDy = dy;
				atStrokeStart = point.IsPenUp;
			}
			if (list.Count > 0 && !list[list.Count - 1].IsPenUp)
			{
				list.Add(SigCapPoint.PenUp);
			}
			return list.ToArray();
		}
	}
}
