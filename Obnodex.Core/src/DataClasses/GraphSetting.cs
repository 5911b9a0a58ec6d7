namespace Obnodex.Core.DataClasses
{
    /// <summary>
    /// The chart options of one analyte's assay set, saved with the run. A new setting shows every
    /// point series on a logarithmic concentration axis.
    /// </summary>
    public class GraphSetting
    {
        public string AssaySet { get; set; }

        public bool LogarithmicXAxis { get; set; } = true;

        public bool LogarithmicYAxis { get; set; }

        public bool ShowUnknowns { get; set; } = true;

        public bool ShowExpectedControls { get; set; } = true;

        public bool ShowObservedControls { get; set; } = true;

        public bool ShowExpectedStandards { get; set; } = true;

        public bool ShowObservedStandards { get; set; } = true;
    }
}
