/*
 * Reads a coefficient table in which each row after the first row whose first cell contains
 * "Analyte" gives one coefficient per analyte. Each value is stored on the analyte matched by name
 * through the base class's analyte order.
 */
using Obnodex.Core.LuminexCsv.Models;
using System.Collections.Generic;
using System.Linq;

namespace Obnodex.Core.DataService.LuminexCsv.DataTypeParser
{
    public class AnalysisCoefficients : DataTypeBase
    {
        public override string[] Name { get; set; } = { "Analysis Coefficients" };

        public override RunModel ParseCsv(List<string[]> csvFile, RunModel run)
        {
            csvFile.Find(l => l[0].Contains("Analyte"));

            var analyteNameOrder = GetAnalyteOrder(csvFile, run);

            var analytesLine = csvFile.Find(l => l[0].Contains("Analyte"));

            // When no such row exists the index is -1, and the guard below returns the run
            // unchanged.
            var indexCoefficientStart = csvFile.IndexOf(analytesLine);

            if (indexCoefficientStart >= 0)
            {
                foreach (var line in csvFile.Skip(indexCoefficientStart + 1))
                {
                    // Starts at 1 because cell 0 holds the label, so cell n belongs to the analyte
                    // at position n-1 in the order.
                    var analyteCount = 1;

                    // Runs through Count, so every analyte in the order is read.
                    while (analyteCount <= analyteNameOrder.Count)
                    {
                        try
                        {
                            // The key is the first cell without "Coefficient ". With two analytes,
                            // the row ["Coefficient A", "1.2", "3.4"] adds "A" = "1.2" to the
                            // first analyte and "A" = "3.4" to the second.
                            run.Analytes.First(a => a.Name == analyteNameOrder[analyteCount - 1].Name).AnalysisCoefficients.Add(line[0].Replace("Coefficient ", ""), line[analyteCount].ToString());
                        }
                        catch (System.Exception)
                        {
                            // Any failure, such as a short row or an ordered name with no matching
                            // analyte, stops only this row; the next row starts again from the
                            // first analyte.
                            break;
                        }
                        analyteCount++;
                    }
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
