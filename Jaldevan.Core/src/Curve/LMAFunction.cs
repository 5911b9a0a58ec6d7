namespace Jaldevan.Core.Curve
{
    /// <summary>
    /// Subclasses only supply GetY. The partial derivatives and the generated data both come from
    /// it.
    /// </summary>
    public abstract class LMAFunction : ILMAFunction
    {
        public abstract double GetY(double x, double[] a);

        /// <summary>
        /// Calculate the partial derivative of the function with respect
        /// to the parameter at index parameterIndex at point x given
        /// the coefficients a.
        /// </summary>
        public virtual double GetPartialDerivative(double x, double[] a, int parameterIndex)
        {
            var EPSILON = 0.000000001;
            // Works on a copy so that the caller's coefficients are never changed.
            var parametersDelta = new double[a.Length];
            
            for (int i = 0; i < a.Length; i++)
            {
                parametersDelta[i] = a[i];
            }            
            parametersDelta[parameterIndex] = a[parameterIndex] + EPSILON;
            var yPlus = GetY(x, parametersDelta);            
            parametersDelta[parameterIndex] = a[parameterIndex] - EPSILON;
            var yMinus = GetY(x, parametersDelta);
            return (yPlus - yMinus) / (2 * EPSILON);
        }   

        /// <summary>
        /// Create a set of (x,y) pairs from this function, given coefficients to use
        /// </summary>
        public double[][] GenerateData(double[] a, double[] xValues)
        {
            var yValues = new double[xValues.Length];
            for (int i = 0; i < xValues.Length; i++)
            {
                yValues[i] = GetY(xValues[i], a);
            }

            return new double[][] { xValues, yValues };
        }
    }
}
