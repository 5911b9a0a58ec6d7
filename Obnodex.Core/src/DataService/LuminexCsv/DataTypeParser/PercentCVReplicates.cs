/*
 * Picks a loop by the section's layout: Location and Sample leading columns go to
 * LocationSampleAnalyteLoop, a Sample header alone to SampleAnalyteLoop, anything else leaves the
 * run unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obnodex.Core.DataService.LuminexCsv.DataTypeParser
{
    using Obnodex.Core.LuminexCsv.Models;

    public class PercentCVReplicates : DataTypeBase
    {
        public override string[] Name { get; set; } = new string[] { "%CV Replicates" };

        public override RunModel ParseCsv(List<string[]> csvFile, RunModel run)
        {
            if (csvFile.FindIndex(l => l[0].Contains("Location") && (l[1].Contains("Sample"))) >= 0)
            {
                return LocationSampleAnalyteLoop(csvFile, run);
            }else if(csvFile.FindIndex(l => l[0].Contains("Sample")) >= 0){
                // The return value is not needed because SampleAnalyteLoop changes and returns
                // this same run object.
                SampleAnalyteLoop(csvFile, run, "Sample");
            }
            return run;
        }

        public override string ToString() => GetType().Name;
    }
}
