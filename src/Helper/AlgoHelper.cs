/*
 * Stateless numeric and hashing helpers. The outlier search compares every pair of values through
 * Dist. The mean and the hex digest methods stand alone and share nothing.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace Torlero.CSharp.Common.Helper
{
	public static class AlgoHelper
	{
		/** Utility functions */

		// Metric to use for distances, here Euclidean distance
		private static double Dist(double x, double y)
		{
			return System.Math.Abs(x - y);
		}

		// Find list of indecies of distance-based outliers
		// D is the distribution, r is the radius, pi is the fraction
		public static List<int> DistanceOutlierDetection(List<double> D, double r, double pi)
		{
			// With two or fewer values the result is null, the same result as finding no outliers.
			if (D.Count <= 2)
			{
				return null;
			}

			List<int> outlierIndList = null;

			// Every pair is compared, so the cost grows as m squared. A value stops being an
			// outlier once at least pi * m other values lie within r; for example, m = 10 and pi =
			// 0.3 needs 3 such neighbours.
			int m = D.Count;
			for (int k1 = 0; k1 < m; k1++)
			{
				int closeCounter = 0;
				bool isOutlier = true;
				for (int k2 = 0; k2 < m; k2++)
				{
					if (k1 != k2)
					{
						if (Dist(D[k1], D[k2]) <= r)
						{
							closeCounter++;
							if (closeCounter >= pi * m)
							{
								isOutlier = false;
							}
						}
					}
				}

				if (isOutlier)
				{
					if (outlierIndList == null)
					{
						outlierIndList = new List<int>() { k1 };
					}
					else
					{
						outlierIndList.Add(k1);
					}
				}
			}

			return outlierIndList;
		}

		public static double CalcMean(List<double> D) // Mean of distribution.
		{
			int n = D.Count;
			double sum = 0.0;
			foreach (double value in D)
			{
				sum = sum + value;
			}
			// An empty list gives 0.0 / 0, which is NaN rather than an exception.
			return sum / n;
		}

		public static string EncryptPassword(string cleartext)
		{
			var md5 = new MD5CryptoServiceProvider();
			// The hash is taken over UTF-32 bytes, so it differs from an MD5 of the same text in
			// UTF-8. The output is 32 lowercase hex characters.
			byte[] bytClear = Encoding.UTF32.GetBytes(cleartext);
			byte[] bytEncrypt = md5.ComputeHash(bytClear);
			var builder = new StringBuilder();
			foreach (byte b in bytEncrypt)
			{
				builder.AppendFormat("{0:x2}", b);
			}

			return builder.ToString();
		}
	}
}
