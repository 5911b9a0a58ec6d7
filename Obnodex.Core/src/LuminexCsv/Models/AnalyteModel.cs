using System.Collections.Generic;

namespace Obnodex.Core.LuminexCsv.Models
{
    /// <summary>
    /// Describes an analyte from the analyte data section of the ASY format csv file.
    /// </summary>
    public class AnalyteModel
    {
        /// <summary>
        /// The name assigned to the analyte from the metadata or the assay information specified in the DxFlex instrument.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// An ID number assigned to the analyte corresponding to the bead region ID used by the instrument software.
        /// </summary>
        public string BeadID { get; set; }

        /// <summary>
        /// Units of the analyte set by the assay plate.
        /// </summary>
        public string Units { get; set; }

        /// <summary>
        /// The fluorescence amplification factor within the instrument software.
        /// </summary>
        public string PerBead { get; set; }

        /// <summary>
        /// The low to high range from standard curve, unless the range has been manually adjusted within the instrument software.
        /// </summary>
        public string Range { get; set; }

        /// <summary>
        /// Indicies 11-20 in the Analyte Title Line. Indicates the data reduction method used in the analysis. Result can be from these data reduction methods: 4PL, Exp, Lin, Poly, Spline, or Log-log.
        /// </summary>
        public string AnalysisType { get; set; }

        /// <summary>
        /// Per-analyte percent recovery tolerance value used in sample quality checks.
        /// </summary>
        public string RecoveryTolerancePercent { get; set; }

        /// <summary>
        /// Adjusted 4PL only. Per-analyte precision tolerance value used in validating standard curve accuracy.
        /// </summary>
        public string Rexp2 { get; set; }

        /// <summary>
        /// No description is given for this field.
        /// </summary>
        public string TopConcentrationDivisor { get; set; }

        /// <summary>
        /// Minimum calculation value for all samples for standard performance.
        /// </summary>
        public string Background { get; set; }

        /// <summary>
        /// The lowest concentration that is within the percent recovery tolerance and precision goals.
        /// </summary>
        public string LLOQ { get; set; }

        /// <summary>
        /// The highest concentration that is within the percent recovery tolerance and precision goals.
        /// </summary>
        public string ULOQ { get; set; }

        /// <summary>
        /// Curve Weighting “None” when all standard concentrations are treated equally when curve fitting, “1/MFI” when lower concentration standards are more heavily weighted than higher concentrations when fitting the curve, or “1/Log10MFI” when the 1/MFI weighting is applied after the standard curve data is log-transformed.
        /// </summary>
        public string CurveWeighting { get; set; }

        /// <summary>
        /// Coefficients of the fitted curve, keyed by name; it starts empty, never null.
        /// </summary>
        public Dictionary<string, string> AnalysisCoefficients { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// Overrides the ToString() method and returns the Name field the analyte will be known as in the instrument software.
        /// </summary>
        /// <returns>Returns the Name field of the analyte.</returns>
        public override string ToString()
        {
            return Name;
        }
    }
}
