using System.ComponentModel;

namespace Jaldevan.Core.Curve
{
    /// <summary>Standard curve model; the values are saved in .obnodex files.</summary>
    public enum CurveFitEnum
    {
        NotSet = 0,

        [Description("4PL")]
        FourPL = 1,

        [Description("5PL")]
        FivePL = 2
    }
}
