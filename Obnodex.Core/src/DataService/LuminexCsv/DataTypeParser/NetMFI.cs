/*
 * Parses the Net MFI section through LocationSampleAnalyteLoop, storing values under the key
 * "NetMFI", the type name ToString returns.
 */
using System.Collections.Generic;

namespace Obnodex.Core.DataService.LuminexCsv.DataTypeParser
{
    using Obnodex.Core.LuminexCsv.Models;

    public class NetMFI : DataTypeBase
    {
        public override string[] Name { get; set; } = new string[] { "Net MFI" };

        public override RunModel ParseCsv(List<string[]> csvFile, RunModel run) => LocationSampleAnalyteLoop(csvFile, run);

        public override string ToString() => GetType().Name;
    }
}
