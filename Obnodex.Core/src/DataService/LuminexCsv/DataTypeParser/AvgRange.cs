/*
 * Parses average range values through the base class's sample and analyte loop, passing "Sample"
 * as the label argument, and returns the run that loop produces.
 */
using Obnodex.Core.LuminexCsv.Models;
using System.Collections.Generic;

namespace Obnodex.Core.DataService.LuminexCsv.DataTypeParser
{
    public class AvgRange : DataTypeBase
    {
        public override string[] Name { get; set; } = { "Avg Range" };

        public override RunModel ParseCsv(List<string[]> csvFile, RunModel run)
        {
            return SampleAnalyteLoop(csvFile, run, "Sample");
        }

        public override string ToString()
        {
            return this.GetType().Name;
        }
    }
}
