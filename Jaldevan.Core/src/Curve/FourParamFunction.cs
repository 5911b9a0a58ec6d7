using System;

namespace Jaldevan.Core.Curve
{
    /// <summary>
    /// y = D + (A - D) / (1 + (x/C)^B). At x = C the result is halfway between A and D, so A = 0
    /// and D = 2 give 1.
    /// </summary>
    public class FourParamFunction : LMAFunction
    {
        /// <summary>
        /// Calculate the y value of the function at data point x.
        /// </summary>
        /// <remarks>
        /// <para>
        /// This is the 4PL calculation for Analyte (4 parameter logistic)
        /// </para>
        /// </remarks>
        public override double GetY(double x, double[] coefficients)
        {
            double A = coefficients[0];  // Lower, grouped-NSB
            double B = coefficients[1];  // Hill Coefficient
            double C = coefficients[2];  // ED50
            double D = coefficients[3];  // Upper, Signal

            return D + (A - D) / (1.0 + Math.Pow(x / C, B));
        }
    }
}
