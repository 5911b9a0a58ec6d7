/*
 * Computes the mean, minimum, maximum, index of maximum or minimum, sample and population standard
 * deviation, and CV% over arrays. The nullable overloads return null when the array is null or
 * empty or when any element is null, NaN or infinite; the double overloads return NaN in those
 * cases, and the index helpers return -1. The standard-deviation and CV functions first get the
 * mean from CalcMean and then sum squared deviations in a second pass.
 */
using System;

namespace Jaldevan.Core
{
    /// <summary>
    /// Mean, standard deviation and cv% of an array of doubles
    /// </summary>
    /// <remarks>
    /// Any element of array is double.NaN or infinity, result is double.NaN.
    /// Empty array returns double.NaN.
    /// StdDevSample is Standard Deviation of a Sample (i.e. sample set is subset of entire population being considered.)
    /// The spreadsheet function STDEV uses standard deviation of a sample.
    /// StdDevPop is Standard Deviation of entire population of all possible values.
    /// The spreadsheet function STDEVP uses standard deviation of entire population.
    /// </remarks>
    public static class Statistics
    {

        /// <summary>
        /// Example: {1, 2, 3} sums to 6 over 3 rows, giving 2. Any rejected element ends the loop
        /// early, so rows equals data.Length whenever the division is reached.
        /// </summary>
        public static double? CalcMean(double?[] data)
        {
            if (data == null || data.Length == 0)
            {
                return (double?)null;
            }

            int rows = 0;
            double sum = 0;
            foreach (double? d in data)
            {
                if (d == null) { return null; }

                var val = (double)d;
                if (double.IsNaN(val) || double.IsInfinity(val)) { return (double?)null; }

                ++rows;
                sum += val;
            }

            return sum / rows;
        }
        /// <summary>
        /// Seeds with the first element and keeps any strictly smaller value; for example {5, 3, 7}
        /// gives 3. An empty array returns null, and so does a null element anywhere in the array.
        /// </summary>
        public static int? CalcMin(int?[] data)
        {
            int? v = null;

            foreach (int? d in data)
            {
                if (d == null) { return null; }

                var val = (int)d;
                if (v == null)
                {
                    v = d;
                }
                else
                {
                    if (val < (int)v)
                    {
                        v = d;
                    }
                }
            }

            return v;
        }
        /// <summary>
        /// Same rules as the nullable overload, but reports rejection as NaN, so callers must test
        /// with double.IsNaN rather than ==.
        /// </summary>
        public static double CalcMean(double[] data)
        {
            if (data == null || data.Length == 0)
            {
                return double.NaN;
            }

            int rows = 0;
            double sum = 0;
            foreach (var val in data)
            {
                if (double.IsNaN(val) || double.IsInfinity(val)) { return double.NaN; }

                ++rows;
                sum += val;
            }

            return sum / rows;
        }
        /// <summary>
        /// Divides by n − 1, so at least two values are required. Example {2, 4, 4, 4, 5, 5, 7, 9}:
        /// the mean is 5 and the squared deviations sum to 32; 32 / 7 ≈ 4.571, whose square root is
        /// ≈ 2.138.
        /// </summary>
        public static double? CalcStdDevSample(double?[] data)
        {
            if (data == null || data.Length <= 1)
            {
                // not enough data to do stddev calculation
                return (double?)null;
            }

            // average of values.
            double? avg = CalcMean(data);
            if (avg == null)
            {
                return (double?)null;
            }

            double sumOfsqrs = 0;
            int rows = data.Length;
            for (int i = 0; i < rows; i++)
            {
                if (data[i] == null) { return null; }

                var dval = (double)data[i];
                if (double.IsNaN(dval) || double.IsInfinity(dval)) { return (double?)null; }

                sumOfsqrs += Math.Pow((dval - (double)avg), 2);
            }

            // use sample standard deviation formula
            return Math.Sqrt(sumOfsqrs / (rows - 1));
        }

        /// <summary>
        /// Same computation on plain doubles; for example {1, 3} has mean 2, squared deviations
        /// summing to 2, and 2 / 1 gives √2 ≈ 1.414.
        /// </summary>
        public static double CalcStdDevSample(double[] data)
        {
            if (data == null || data.Length <= 1)
            {
                // not enough data to do stddev calculation
                return double.NaN;
            }

            // average of values.
            double avg = CalcMean(data);
            if (double.IsNaN(avg))
            {
                return double.NaN;
            }

            double sumOfsqrs = 0;
            int rows = data.Length;
            for (int i = 0; i < rows; i++)
            {
                if (double.IsNaN(data[i]) || double.IsInfinity(data[i])) { return double.NaN; }

                sumOfsqrs += Math.Pow((data[i] - avg), 2);
            }

            // use sample standard deviation formula
            return Math.Sqrt(sumOfsqrs / (rows - 1));
        }

        /// <summary>
        /// Divides by n, so a single value is allowed and yields 0. For {2, 4, 4, 4, 5, 5, 7, 9}:
        /// 32 / 8 = 4, whose square root is 2.
        /// </summary>
        public static double? CalcStdDevPop(double?[] data)
        {
            if (data == null || data.Length == 0)
            {
                // not enough data to do stddev calculation
                return (double?)null;
            }

            // average of values.
            double? avg = CalcMean(data);
            if (avg == null)
            {
                return (double?)null;
            }

            double sumOfsqrs = 0;
            int rows = data.Length;
            for (int i = 0; i < rows; i++)
            {
                if (data[i] == null) { return null; }

                var dval = (double)data[i];
                if (double.IsNaN(dval) || double.IsInfinity(dval)) { return (double?)null; }

                sumOfsqrs += Math.Pow((dval - (double)avg), 2);
            }

            // use population standard deviation formula
            // sumOfSqrs divided by Count.
            return Math.Sqrt(sumOfsqrs / rows);
        }
        /// <summary>
        /// Matches the nullable population overload but returns NaN where that one returns null.
        /// </summary>
        public static double CalcStdDevPop(double[] data)
        {
            if (data == null || data.Length == 0)
            {
                // not enough data to do stddev calculation
                return double.NaN;
            }

            // average of values.
            double avg = CalcMean(data);
            if (double.IsNaN(avg))
            {
                return double.NaN;
            }

            double sumOfsqrs = 0;
            int rows = data.Length;
            for (int i = 0; i < rows; i++)
            {
                if (double.IsNaN(data[i]) || double.IsInfinity(data[i])) { return double.NaN; }

                sumOfsqrs += Math.Pow((data[i] - avg), 2);
            }

            // use population standard deviation formula
            // sumOfSqrs divided by Count.
            return Math.Sqrt(sumOfsqrs / rows);
        }

        /// <summary>
        /// Sample standard deviation divided by the mean, times 100. A zero mean returns null
        /// instead of dividing. For {2, 4, 4, 4, 5, 5, 7, 9}: 2.138 / 5 × 100 ≈ 42.76. A negative
        /// mean gives a negative result.
        /// </summary>
        public static double? CalcCvPercentSample(double?[] data)
        {
            if (data == null || data.Length <= 1)
            {
                // not enough data to do stddev calculation
                return (double?)null;
            }

            double? avg = CalcMean(data);
            if (avg == null)
            {
                return (double?)null;
            }
            var dAvg = (double)avg;
            if (dAvg == 0) { return (double?)null; }

            double? stddev = CalcStdDevSample(data);
            if (stddev == null)
            {
                return (double?)null;
            }

            return ((double)stddev / dAvg) * 100;
        }
        /// <summary>
        /// Seeds with the first finite element and keeps any strictly larger value. A single
        /// non-finite element makes the whole result NaN.
        /// </summary>
        public static double GetMax(double[] data)
        {
            if (data == null || data.Length == 0)
            {
                return double.NaN;
            }

            double max = double.NaN;
            bool first = true;

            foreach (var val in data)
            {
                if (double.IsNaN(val) || double.IsInfinity(val)) { return double.NaN; }

                if (first)
                {
                    first = false;
                    max = val;
                }
                else
                {
                    if (val > max) { max = val; }
                }
            }

            return max;
        }

        /// <summary>
        /// Because the comparison is strict, ties keep the earliest index; for example {1, 5, 5}
        /// returns 1. j tracks the position, since foreach gives no index.
        /// </summary>
        public static int GetIndexOfMax(double[] data)
        {
            if (data == null || data.Length == 0)
            {
                return -1;
            }

            double max = double.NaN;
            int idx = -1;
            int j = -1;
            bool first = true;

            foreach (var val in data)
            {
                j++;
                if (double.IsNaN(val) || double.IsInfinity(val)) { return -1; }

                if (first)
                {
                    first = false;
                    max = val;
                    idx = j;
                }
                else
                {
                    if (val > max)
                    {
                        max = val;
                        idx = j;
                    }
                }
            }

            return idx;
        }

        /// <summary>
        /// Mirror of GetIndexOfMax using a strict less-than, so {4, 2, 2} returns 1.
        /// </summary>
        public static int GetIndexOfMin(double[] data)
        {
            if (data == null || data.Length == 0)
            {
                return -1;
            }

            double min = double.NaN;
            int idx = -1;
            int j = -1;
            bool first = true;

            foreach (var val in data)
            {
                j++;
                if (double.IsNaN(val) || double.IsInfinity(val)) { return -1; }

                if (first)
                {
                    first = false;
                    min = val;
                    idx = j;
                }
                else
                {
                    if (val < min)
                    {
                        min = val;
                        idx = j;
                    }
                }
            }

            return idx;
        }
    }
}
