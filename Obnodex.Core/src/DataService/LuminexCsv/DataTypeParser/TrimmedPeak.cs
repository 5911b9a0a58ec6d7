/*
 * Handles either TrimmedPeak spelling through LocationSampleAnalyteLoop; both store values under
 * the key "TrimmedPeak", the type name ToString returns.
 */
using System.Collections.Generic;

namespace Obnodex.Core.DataService.LuminexCsv.DataTypeParser
{
    using Obnodex.Core.LuminexCsv.Models;

    public class TrimmedPeak : DataTypeBase
    {
        public override string[] Name { get; set; } = new string[] { "TrimmedPeak", "Trimmed Peak" };

        public override RunModel ParseCsv(List<string[]> csvFile, RunModel run) => LocationSampleAnalyteLoop(csvFile, run);
        
        public override string ToString() => GetType().Name;
    }
}
