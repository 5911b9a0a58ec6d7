/*
 * Reads the rows after the "Most Recent Calibration" title into a dictionary from first cell to
 * second cell. The run's previous results are replaced only when the section has rows.
 */
using System.Collections.Generic;

namespace Obnodex.Core.DataService.LuminexCsv.MetaDataParser
{
    public class MostRecentCalibrationAndVerificationResults : MetaData
    {
        public override string Name { get; set; } = "Most Recent Calibration";

        public override Obnodex.Core.LuminexCsv.Models.RunModel ParseCsv(List<string[]> data, Obnodex.Core.LuminexCsv.Models.RunModel run)
        {
            var relevantData = GetRelevantMetaDataFromCsv(data, Name);

            if (relevantData.Count > 0)
            {
                run.RunMetaData.MostRecentCalibrationAndVerificationResults = new Dictionary<string, string>();

                foreach (var mostRecentCal in relevantData)
                {
                    // Each row needs at least two cells, and a repeated first cell makes
                    // Dictionary.Add throw.
                    run.RunMetaData.MostRecentCalibrationAndVerificationResults.Add(mostRecentCal[0], mostRecentCal[1]);
                }
            }

            return run;
        }
    }
}
