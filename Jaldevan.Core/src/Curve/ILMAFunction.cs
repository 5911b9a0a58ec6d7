namespace Jaldevan.Core.Curve
{
    /// <summary>A function of x and coefficients that LMA fits.</summary>
    public interface ILMAFunction
    {
        double GetY(double x, double[] a);

        double GetPartialDerivative(double x, double[] a, int parameterIndex);
    }
}
