/*
 * Copies each analyte's analysis type from the first row whose first cell contains "AnalysisType",
 * pairing the cells after that label with the base class's analyte order by position.
 */
using Obnodex.Core.LuminexCsv.Models;
using System.Collections.Generic;
using System.Linq;

namespace Obnodex.Core.DataService.LuminexCsv.DataTypeParser
{
    public class AnalysisTypes : DataTypeBase
    {
        public override string[] Name { get; set; } = { "Analysis Types" };

        public override RunModel ParseCsv(List<string[]> csvFile, RunModel run)
        {
            var headerLine = csvFile.Find(l => l[0].Contains("Analyte"));

            var analyteNameOrder = GetAnalyteOrder(csvFile, run);

            headerLine = csvFile.Find(l => l[0].Contains("AnalysisType"));

            // Without such a row the run is returned unchanged.
            if (headerLine != null)
            {
                int count = 0;
                foreach (var analysis in headerLine.Skip(1))
                {
                    // Cells beyond the number of analytes are ignored, and a shorter row leaves
                    // the remaining analytes' types as they were.
                    if (count >= analyteNameOrder.Count)
                    {
                        break;
                    }

                    // First throws InvalidOperationException when no analyte carries the ordered
                    // name, which ends the parse.
                    run.Analytes.First(a => a.Name == analyteNameOrder[count].Name).AnalysisType = analysis;
                    count++;
                }
            }

            return run;
        }

        public override string ToString()
        {
            return this.GetType().Name;
        }
    }
}
