/*
 * Parses this section through LocationSampleAnalyteLoop, storing values under the key
 * "NormalizedNetMedian", the type name ToString returns, not the spaced Name.
 */
using System.Collections.Generic;

namespace Obnodex.Core.DataService.LuminexCsv.DataTypeParser
{
    using Obnodex.Core.LuminexCsv.Models;

    public class NormalizedNetMedian : DataTypeBase
    {
        public override string[] Name { get; set; } = new string[] { "Normalized Net Median" };

        public override RunModel ParseCsv(List<string[]> csvFile, RunModel run) => LocationSampleAnalyteLoop(csvFile, run);
        
        public override string ToString() => GetType().Name;
    }
}
