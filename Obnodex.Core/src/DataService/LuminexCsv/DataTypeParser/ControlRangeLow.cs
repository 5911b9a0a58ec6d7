/*
 * Parses the low end of control ranges by handing every row to the base class's reagent loop and
 * returning the run that loop produces.
 */
using Obnodex.Core.LuminexCsv.Models;
using System.Collections.Generic;

namespace Obnodex.Core.DataService.LuminexCsv.DataTypeParser
{
    public class ControlRangeLow : DataTypeBase
    {
        public override string[] Name { get; set; } = { "Control Range - Low" };

        public override RunModel ParseCsv(List<string[]> csvFile, RunModel run)
        {
            return ReagentLoop(csvFile, run);
        }

        public override string ToString()
        {
            return this.GetType().Name;
        }
    }
}
