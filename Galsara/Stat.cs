using System;
using System.Linq;

namespace Galsara
{
	/// <summary>
	/// Statistics of a series of readings.
	/// </summary>
	public class Stat
	{
		public double Average(double[] values)
		{
			return values.Average();
		}

		public double Max(double[] values)
		{
			return values.Max();
		}

		public double Min(double[] values)
		{
			return values.Min();
		}
	}
}
