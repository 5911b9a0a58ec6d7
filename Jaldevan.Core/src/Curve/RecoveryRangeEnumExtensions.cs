/*
 * Converts a recovery range enum value to a tolerance percent, where an underlying value of zero
 * means unlimited tolerance.
 */
namespace Jaldevan.Core.Curve
{
    public static class RecoveryRangeEnumExtensions
    {
        public static double ToTolerancePercent(this RecoveryRangeEnum rr)
        {
            var toleranceAsInt = (int)rr;
            // An enum member with value 20 yields 20.0; zero keeps positive infinity.
            double tolerance =  double.PositiveInfinity;
            if(toleranceAsInt != 0)
            {
                tolerance = toleranceAsInt;
            }
            return tolerance;
        }
    }
}
