/*
 * Static range, median, mean, sum, sum-of-squares, population standard deviation and correlation
 * routines over numeric arrays. Deviation and correlation are built from Sum, SumSquared and
 * Average, summing in double except in the float overloads.
 */
using System;

namespace Zenlefen.Utilities
{
	/// <summary>
	/// Series of statistical routines.
	/// </summary>
	public static class ZenlefenStats
	{
		/// <summary>
		/// For empty input every Range overload returns its starting values; here min stays
		/// uint.MaxValue and max stays 0, so min exceeds max.
		/// </summary>
		public static void Range(uint[] data, out uint max, out uint min)
		{
			min = uint.MaxValue;
			max = 0;
			foreach (uint a in data) {
				min = Math.Min(min, a);
				max = Math.Max(max, a);
			}
		}

		public static void Range(int[] data, out int max, out int min)
		{
			min = int.MaxValue;
			max = int.MinValue;
			foreach (int a in data) {
				min = Math.Min(min, a);
				max = Math.Max(max, a);
			}
		}

		public static void Range(double[] data, out double max, out double min)
		{
			min = double.MaxValue;
			max = double.MinValue;
			double a;
			foreach (double d in data) {
				a = (double)d;
				min = Math.Min(min, a);
				max = Math.Max(max, a);
			}
		}

		public static void Range(float[] data, out float max, out float min)
		{
			min = float.MaxValue;
			max = float.MinValue;
			float a;
			foreach (float d in data) {
				a = (float)d;
				min = Math.Min(min, a);
				max = Math.Max(max, a);
			}
		}

		/// <summary>
		/// Returns the element at index Count/2 after sorting, so even-length input gives the upper
		/// middle: {4,1,3,2} sorts to {1,2,3,4} and index 2 gives 3. An empty array throws on the
		/// index.
		/// </summary>
		public static int Median(int[] data)
		{
			System.Collections.ArrayList Values = new System.Collections.ArrayList(data);
			Values.Sort();
			return (int)Values[Values.Count >> 1];
		}

		public static double Median(double[] data)
		{
			System.Collections.ArrayList Values = new System.Collections.ArrayList(data);
			Values.Sort();
			return (double)Values[Values.Count >> 1];
		}

		public static double Average(int[] data)
		{
			// Sum returns double, so this is floating division: {1,2} gives 1.5, not 1, and an
			// empty array gives 0/0, which is NaN.
			return Sum(data)/data.Length;
		}

		public static double Average(double[] data)
		{
			return Sum(data)/data.Length;
		}

		public static float Average(float[] data)
		{
			return Sum(data)/data.Length;
		}

		public static double Sum(int[] data)
		{
			int N = data.Length;
			double Sum = 0;
			for (int i = 0; i < N; i++)
				Sum += data[i];
			return Sum;
		}

		public static double Sum(byte[] data)
		{
			int N = data.Length;
			// Each byte adds at most 255, so the uint total cannot wrap for arrays of up to
			// 16,843,009 bytes.
			uint Sum = 0;
			for (int i = 0; i < N; i++)
				Sum += data[i];
			return Sum;
		}

		public static double Sum(double[] data)
		{
			int N = data.Length;
			double Sum = 0;
			for (int i = 0; i < N; i++)
				Sum += data[i];
			return Sum;
		}

		public static float Sum(float[] data)
		{
			int N = data.Length;
			float Sum = 0;
			for (int i = 0; i < N; i++)
				Sum += data[i];
			return Sum;
		}

		public static double SumSquared(int[] data)
		{
			int N = data.Length;
			double Sum = 0;
			for (int i = 0; i < N; i++)
				Sum += (double)data[i]*data[i];
			return Sum;
		}

		public static double SumSquared(double[] data)
		{
			int N = data.Length;
			double Sum = 0;
			for (int i = 0; i < N; i++)
				Sum += data[i]*data[i];
			return Sum;
		}

		public static float SumSquared(float[] data)
		{
			int N = data.Length;
			float Sum = 0;
			for (int i = 0; i < N; i++)
				Sum += data[i]*data[i];
			return Sum;
		}

		public static double StandardDeviation(int[] data)
		{
			double squaredSum = SumSquared(data);
			double Avg = Average(data);
			// Population deviation as the mean of squares minus the square of the mean: {2,4}
			// gives 20/2 - 9 = 1, and the root is 1.
			return Math.Sqrt(squaredSum/data.Length - Avg*Avg);
		}

		public static double StandardDeviation(double[] data)
		{
			double squaredSum = SumSquared(data);
			double Avg = Average(data);
			// Math.Max stops rounding from pushing the difference below zero, where Sqrt would
			// return NaN for near-constant data.
			return Math.Sqrt(Math.Max(0, squaredSum/data.Length - Avg*Avg));
		}

		public static void GetMeanAndStandardDeviation(double[] data, out double mean, out double stdDev)
		{
			double squaredSum = SumSquared(data);
			mean = Average(data);
			stdDev = Math.Sqrt(Math.Max(0, squaredSum / data.Length - mean * mean));
		}

		public static float StandardDeviation(float[] data)
		{
			float squaredSum = SumSquared(data);
			float Avg = Average(data);
			return (float)Math.Sqrt(Math.Max(0, squaredSum/data.Length - Avg*Avg));
		}

		public static double CorrelationCoefficient(double[] a, double[] b)
		{
			double aAvg = Average(a);
			double bAvg = Average(b);
			double[] Products = new double[a.Length];
			for (int i = 0; i < Products.Length; i++)
				Products[i] = (a[i]-aAvg)*(b[i]-bAvg);
			// The mean of the centred products divided by the product of the population deviations
			// gives Pearson's r. b must be at least as long as a, and constant input makes the
			// divisor zero.
			return Average(Products)/(StandardDeviation(a)*StandardDeviation(b));
		}

		public static float CorrelationCoefficient(float[] a, float[] b)
		{
			float aAvg = Average(a);
			float bAvg = Average(b);
			float[] Products = new float[a.Length];
			for (int i = 0; i < Products.Length; i++)
				Products[i] = (a[i]-aAvg)*(b[i]-bAvg);
			return Average(Products)/(StandardDeviation(a)*StandardDeviation(b));
		}
	}
}
