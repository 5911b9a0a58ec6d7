/*
 * Parses the %CV section through LocationSampleAnalyteLoop, storing values under the key
 * "PercentCV", the type name ToString returns.
 */
using System.Collections.Generic;

namespace Obnodex.Core.DataService.LuminexCsv.DataTypeParser
{
    using Obnodex.Core.LuminexCsv.Models;

    public class PercentCV : DataTypeBase
    {
        public override string[] Name { get; set; } = new string[] { "%CV" };

        public override RunModel ParseCsv(List<string[]> csvFile, RunModel run) => LocationSampleAnalyteLoop(csvFile, run);

        public override string ToString() => GetType().Name;
    }
}
