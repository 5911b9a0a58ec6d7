/*
 * Parses this section through ReagentLoop, reading rows after the first "Reagent" row by sample
 * name and storing values under "StandardExpectedConcentration".
 */
namespace Obnodex.Core.DataService.LuminexCsv.DataTypeParser
{
    using System.Collections.Generic;
    using Obnodex.Core.LuminexCsv.Models;

    public class StandardExpectedConcentration : DataTypeBase
    {
        public override string[] Name { get; set; } = new string[] { "Standard Expected Concentration" };

        public override RunModel ParseCsv(List<string[]> csvFile, RunModel run) => ReagentLoop(csvFile, run);

        public override string ToString() => GetType().Name;
    }
}
