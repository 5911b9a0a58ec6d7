using System.ComponentModel;

namespace Jaldevan.Core.Curve
{
    /// <summary>Point weighting used by the curve fits; the values are saved in .obnodex files.</summary>
    public enum CurveWeightingEnum
    {
        [Description("None")]
        None = 0,

        [Description("1/Y")]
        OneOverY = 1,

        [Description("1/Y^2")]
        OneOverYSquared = 2
    }
}
