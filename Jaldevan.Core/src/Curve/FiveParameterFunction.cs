/*
 * Holds the X, Y and Ey arrays passed to the MPFit callback, and evaluates the five-parameter
 * logistic curve for LMAFunction-based fitting.
 */
using System;

namespace Jaldevan.Core.Curve
{
    // just data for our purposes...
    public class CustomUserVariable
    {
        public double[] X;
        public double[] Y;
        public double[] Ey;
    }

    /// <summary>
    /// GetY reads coefficients in the order a, b, c, d, v and indexes all five entries.
    /// </summary>
    public class FiveParamFunction : LMAFunction
    {
        public override double GetY(double x, double[] coefficients)
        {
            var a = coefficients[0];
            var b = coefficients[1];
            var c = coefficients[2];
            var d = coefficients[3];
            var v = coefficients[4];

            return d + ((a - d) / Math.Pow((1 + Math.Pow((x) / c, b)), v));
        }
    }
}
