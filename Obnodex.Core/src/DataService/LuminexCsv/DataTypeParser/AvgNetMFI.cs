/*
 * Picks the table layout for average net MFI values and passes the rows to the matching base class
 * loop, with the first matching test winning.
 */
using Obnodex.Core.LuminexCsv.Models;
using System.Collections.Generic;
using System.Linq;

namespace Obnodex.Core.DataService.LuminexCsv.DataTypeParser
{
    public class AvgNetMFI : DataTypeBase
    {
        public override string[] Name { get; set; } = { "Avg Net MFI" };

        public override RunModel ParseCsv(List<string[]> csvFile, RunModel run)
        {
            if (csvFile.FindIndex(l => l[0].Contains("Location") && l[1].Contains("Sample")) >= 0)
            {
                LocationSampleAnalyteLoop(csvFile, run);
            }
            else if (csvFile.FindIndex(l => l[0].Contains("Sample")) >= 0)
            {
                // This fallback needs only "Sample" somewhere in a row's first cell, a looser test
                // than the Location/Sample check made first.
                SampleAnalyteLoop(csvFile, run, "Sample");
            }

            // When no row's first cell mentions "Sample", the run is returned as it came in.
            return run;
        }

        public override string ToString()
        {
            return this.GetType().Name;
        }
    }
}
