/*
 * Fills each analyte's BeadID and PerBead properties from the rows whose first cell contains
 * "BeadID" or "Per Bead", pairing the cells after the first with analytes in header order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obnodex.Core.DataService.LuminexCsv.DataTypeParser
{
    using Obnodex.Core.LuminexCsv.Models;
    using System.Reflection;

    public class PerBeadCount : DataTypeBase
    {
        public override string[] Name { get; set; } = new string[] { "Per Bead Count" };

        public override RunModel ParseCsv(List<string[]> csvFile, RunModel run)
        {
            List<AnalyteModel> analyteOrder = GetAnalyteOrder(csvFile, run);
            int analyteCount = analyteOrder.Count;
            var dataCategories = new List<string> { "BeadID", "Per Bead" };
            foreach (string dataCategory in dataCategories)
            {
                string[] headers = csvFile.Find(l => l[0].Contains(dataCategory));
                int ct = 0;
                foreach (string value in headers.Skip(1))
                {
                    try
                    {
                        // Cells beyond the analyte count are still visited but ignored.
                        if (ct < analyteCount)
                        {
                            var analyte = run.Analytes.First(a => a.Name == analyteOrder[ct].Name);
                            // The property name is the category with spaces removed, so "Per Bead"
                            // sets PerBead.
                            analyte.GetType().GetProperty(dataCategory.Replace(" ", "")).SetValue(analyte, value);
                            ct++;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure is printed and the loop moves on; ct is not advanced, so the
                        // next cell is tried against the same analyte.
                        Console.WriteLine($"PerBeadCount Error - {ex}");
                    }
                }
            }
            return run;
        }

        public override string ToString() => GetType().Name;
    }
}
