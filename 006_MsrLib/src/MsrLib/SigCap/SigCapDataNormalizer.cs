using System;
using System.Collections;
using System.Collections.Generic;

namespace MsrLib.SigCap
{
	public static class SigCapDataNormalizer
	{
		/// <summary>
		/// Only a sizing hint; a lazy sequence yields 0 and the list grows as needed.
		/// </summary>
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

		/// <summary>
		/// Euclid with the smaller value first, so a zero argument returns the other value, and
		/// Gcd(0,0) is 0.
		/// </summary>
		private static int _Gcd(int a, int b)
		{
			if (a > b)
			{
				int num = a;
				a = b;
				b = num;
			}
			if (a != 0)
			{
				return _Gcd(a, b % a);
			}
			return b;
		}

		private static int reduce(ref int x, ref int y)
		{
			int num = Gcd(x, y);
			x /= num;
			y /= num;
			return num;
		}

		/// <summary>
		/// Two steps are collinear when their reduced directions match, e.g. (2,4) and (3,6) both
		/// reduce to (1,2). Opposite directions do not match.
		/// </summary>
		private static bool can_merge_lines(int dx1, int dy1, int dx2, int dy2)
		{
			if (dx1 == dx2 && dy1 == dy2)
			{
				return true;
			}
			// A zero step has no direction, and reducing it would divide by a zero gcd.
			if ((dx1 == 0 && dy1 == 0) || (dx2 == 0 && dy2 == 0))
			{
				return false;
			}
			reduce(ref dx1, ref dy1);
			reduce(ref dx2, ref dy2);
			if (dx1 == dx2 && dy1 == dy2)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Drops leading pen-ups, collapses repeated points, merges collinear steps into one
		/// segment, and ensures the result ends with a pen-up.
		/// </summary>
		public static SigCapPoint[] NormalizeDataPoints(IEnumerable<SigCapPoint> points)
		{
			List<SigCapPoint> list = new List<SigCapPoint>();
			list.Capacity = GetCapacityHint(points);
			int num = 0;
			int num2 = 0;
			int num3 = 0;
			int num4 = 0;
			bool flag = true;
			foreach (SigCapPoint point in points)
			{
				if (flag && point.IsPenUp)
				{
					continue;
				}
				int num5 = point.X;
				int num6 = point.Y;
				int num7 = num5 - num;
				int num8 = num6 - num2;
				// A repeated point right after a stroke starts drops the start point and clears
				// the last step, so the next step cannot merge.
				if (!point.IsPenUp && num7 == 0 && num8 == 0 && list.Count > 0)
				{
					if (flag)
					{
						list.RemoveAt(list.Count - 1);
						flag = false;
					}
					num3 = (num4 = 0);
					continue;
				}
				// A pen-up keeps the previous position and a zero step, so the next stroke's first
				// segment never merges across it.
				if (point.IsPenUp)
				{
					num5 = num;
					num6 = num2;
					num7 = (num8 = 0);
				}
				else if (!flag && list.Count >= 2 && can_merge_lines(num7, num8, num3, num4))
				{
					// Extends the last segment by moving its end point instead of adding a point.
					list[list.Count - 1] = new SigCapPoint((short)num5, (short)num6);
					num = num5;
					num2 = num6;
					continue;
				}
				list.Add(point);
				num = num5;
				num2 = num6;
				num3 = num7;
				num4 = num8;
				flag = point.IsPenUp;
			}
			if (list.Count > 0 && !list[list.Count - 1].IsPenUp)
			{
				list.Add(SigCapPoint.PenUp);
			}
			return list.ToArray();
		}
	}
}
