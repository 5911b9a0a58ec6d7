/*
 * Chooses the table layout for average MFI values and hands the rows to the matching base class
 * loop, with the first matching layout winning.
 */
using Obnodex.Core.LuminexCsv.Models;
using System.Collections.Generic;
using System.Linq;

namespace Obnodex.Core.DataService.LuminexCsv.DataTypeParser
{
    public class AvgMFI : DataTypeBase
    {
        public override string[] Name { get; set; } = { "Avg MFI" };

        public override RunModel ParseCsv(List<string[]> csvFile, RunModel run)
        {
            // A row with "Location" in its first cell and "Sample" in its second is tested first,
            // so it takes precedence over a Plate/Sample row.
            if (csvFile.FindIndex(l => l[0].Contains("Location") && l[1].Contains("Sample")) >= 0)
            {
                LocationSampleAnalyteLoop(csvFile, run);
            }
            else if (csvFile.FindIndex(l => l[0].Contains("Plate") && l[1].Contains("Sample")) >= 0)
            {
                PlateSampleAnalyteLoop(csvFile, run);
            }

            // When neither header row is present, the run comes back unchanged.
            return run;
        }

        public override string ToString()
        {
            return this.GetType().Name;
        }
    }
}
