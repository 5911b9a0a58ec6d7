using System.ComponentModel;

namespace Jaldevan.Core.Curve
{
    /// <summary>Recovery tolerance; the value is the percent (see ToTolerancePercent).</summary>
    public enum RecoveryRangeEnum
    {
        [Description("No limit")]
        None = 0,

        [Description("10%")]
        Ten = 10,

        [Description("20%")]
        Twenty = 20,

        [Description("30%")]
        Thirty = 30,

        [Description("40%")]
        Forty = 40
    }
}
