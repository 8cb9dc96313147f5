// Stand-in for HALCON's HTuple (HALCON needs its own runtime and licence):
// only the int tuples and the subtraction that dbhelp.stop uses.
using System;

namespace HalconDotNet
{
	public class HTuple
	{
		private int[] values;

		public HTuple(int[] values)
		{
			this.values = values;
		}

		public static implicit operator HTuple(int[] values)
		{
			return new HTuple(values);
		}

		public int[] IArr
		{
			get { return values; }
		}

		/// <summary>
		/// Element by element; a tuple of length 1 is applied to each element of the other;
		/// an empty one gives an empty result; other lengths throw.
		/// </summary>
		public HTuple TupleSub(HTuple sub)
		{
			int[] a = values, b = sub.values;
			if (a.Length == 0 || b.Length == 0)
				return new HTuple(new int[0]);
			if (a.Length != b.Length && a.Length != 1 && b.Length != 1)
				throw new ArgumentException("tuple_sub: lengths " + a.Length + " and " + b.Length);
			int[] r = new int[Math.Max(a.Length, b.Length)];
			for (int i = 0; i < r.Length; i++)
				r[i] = a[a.Length == 1 ? 0 : i] - b[b.Length == 1 ? 0 : i];
			return new HTuple(r);
		}
	}
}
