/*
 * Names twelve data fields with fixed numbers from 0 to 11, and pairs each with display text in a
 * Description attribute. Code that uses reflection can read that text in place of the member name.
 */
using System.ComponentModel;

namespace Obnodex.Core.DataClasses
{
    public enum FieldEnum
    {
        /// <summary>
        /// Being zero, None is the value of any FieldEnum left uninitialized.
        /// </summary>
        [Description("None")]
        None = 0,

        [Description("MFI")]
        Mfi = 1,

        [Description("MFI CV%")]
        MfiCvPercent = 2,

        [Description("Net MFI")]
        NetMfi = 3,

        [Description("Concentration")]
        Concentration = 4,

        [Description("Concentration Status")]
        ConcentrationStatus = 5,

        [Description("Concentration CV%")]
        ConcentrationCvPercent = 6,

        [Description("Expected Concentration")]
        ExpectedConcentration = 7,

        [Description("% Recovery")]
        RecoveryPercent = 8,

        [Description("Dilution Factor")]
        DilutionFactor = 9,

        [Description("Included")]
        Included = 10,

        [Description("Bead Count (min)")]
        BeadCount = 11
    }
}
