/*
 * Fills each analyte's BeadID and Units properties via AnalyteLoop, which reads the rows starting
 * with those labels and maps their cells to analytes in header order.
 */
namespace Obnodex.Core.DataService.LuminexCsv.DataTypeParser
{
    using System.Collections.Generic;
    using Obnodex.Core.LuminexCsv.Models;

    public class Units : DataTypeBase
    {
        public override string[] Name { get; set; } = new string[] { "Units" };

        public override RunModel ParseCsv(List<string[]> csvFile, RunModel run)
        {
            var dataCategories = new List<string>
            {
                "BeadID",
                "Units"
            };
            return AnalyteLoop(csvFile, run, dataCategories);
        }

        public override string ToString() => GetType().Name;
    }
}
