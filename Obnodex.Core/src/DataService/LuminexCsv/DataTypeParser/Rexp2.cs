/*
 * Sets each analyte's Rexp2 from the row whose first cell contains "Value", taking the cells after
 * the first in the analyte order read from the header row.
 */
namespace Obnodex.Core.DataService.LuminexCsv.DataTypeParser
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Obnodex.Core.LuminexCsv.Models;
    public class Rexp2 : DataTypeBase
    {
        public override string[] Name { get; set; } = new string[] { "R^2" };

        public override RunModel ParseCsv(List<string[]> csvFile, RunModel run)
        {
            var headers = csvFile.Find(l => l[0].Contains("Analyte"));

            List<AnalyteModel> analyteOrder = GetAnalyteOrder(csvFile, run);

            headers = csvFile.Find(l => l[0].Contains("Value"));
            if (headers != null)
            {
                int i = 0;
                foreach (string value in headers.Skip(1))
                {
                    // Stops after one cell per analyte, so extra cells are ignored and an empty
                    // order writes nothing.
                    if (i >= analyteOrder.Count)
                        break;
                    // Every analyteOrder entry comes from run.Analytes, so First always finds an
                    // analyte with that name.
                    run.Analytes.First(a => a.Name == analyteOrder[i].Name).Rexp2 = value;
                    i++;
                }
            }
            return run;
        }

        public override string ToString() => GetType().Name;
    }
}
