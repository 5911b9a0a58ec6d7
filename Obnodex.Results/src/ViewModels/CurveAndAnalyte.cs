/*
 * Plain data for one curve entry: its assay set, analyte name, display position and curve model,
 * with no change notifications.
 */
using Obnodex.Core.DataClasses;

namespace Obnodex.Results.ViewModels
{
    public class CurveAndAnalyte : ViewModelBase
    {
        public string AssaySet { get; set; }

        public string AnalyteName { get; set; }

        public int DisplayIndex { get; set; }

        public CurveModel CurveData { get; set; }
    }
}
