/*
 * Parses average normalized net median values by passing every row straight to the base class's
 * location, sample and analyte loop and returning the run it gives back.
 */
using Obnodex.Core.LuminexCsv.Models;
using System.Collections.Generic;

namespace Obnodex.Core.DataService.LuminexCsv.DataTypeParser
{
    public class AvgNormalizedNetMedian : DataTypeBase
    {
        public override string[] Name { get; set; } = { "Avg Normalized Net Median" };

        public override RunModel ParseCsv(List<string[]> csvFile, RunModel run)
        {
            return LocationSampleAnalyteLoop(csvFile, run);
        }

        public override string ToString()
        {
            return this.GetType().Name;
        }
    }
}
