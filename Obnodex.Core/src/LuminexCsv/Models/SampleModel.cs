namespace Obnodex.Core.LuminexCsv.Models
{
    using System.Collections.Generic;

    public class SampleModel
    {
        /// <summary>Initializes a new instance of the <see cref="SampleModel"/> class.</summary>
        public SampleModel()
        {
        }

        /// <summary>Initializes a new instance of the <see cref="SampleModel"/> class.</summary>
        /// <param name="analytes">The analytes.</param>
        public SampleModel(List<AnalyteModel> analytes)
        {
            // These names select which analyte fields AnalyteDataModel averages, so each must
            // match a field name exactly. A misspelt entry is not caught here.
            var fieldList = new List<string>()
            {
                "ControlExpectedConcentration",
                "ControlRangeHigh",
                "ControlRangeLow",
                "StandardExpectedConcentration",
                "AvgMFI",
                "AvgNetMFI",
                "AvgRange",
                "AvgResult",
                "PercentCVReplicates",
            };

            // Only this constructor fills AverageAnalyteData. After the parameterless one it stays
            // null unless set from within the assembly.
            this.AverageAnalyteData = new AnalyteDataModel(analytes, fieldList);
        }

        /// <summary>Gets or sets the name of the sample.</summary>
        public string SampleName { get; set; }

        /// <summary>Gets the average analyte data.</summary>
        public AnalyteDataModel AverageAnalyteData { get; internal set; }

        /// <summary>Returns a string that represents the current object.</summary>
        public override string ToString()
        {
            // Returns null when SampleName has not been set.
            return this.SampleName;
        }
    }
}
