/*
 * Builds the run's audit log list when some row's second cell contains "Audit Logs". Each later
 * row with at least three cells becomes a user, date and message entry.
 */
using Obnodex.Core.LuminexCsv.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obnodex.Core.DataService.LuminexCsv.DataTypeParser
{
    public class AuditLogs : DataTypeBase
    {
        public override string[] Name { get; set; } = { "Audit Logs" };

        public override RunModel ParseCsv(List<string[]> csvFile, RunModel run)
        {
            // Find gives null when no row matches, the index is then -1, and the run is left
            // untouched.
            if (csvFile.IndexOf(csvFile.Find(dt => dt[1].Contains(this.Name[0]))) >= 0)
            {
                List<AuditLogModel> logs = new List<AuditLogModel>();

                // Reading starts at the third row wherever the title row was, so the first two
                // rows are never read as entries.
                foreach (var line in csvFile.Skip(2))
                {
                    try
                    {
                        if (line.Count() > 2)
                        {
                            AuditLogModel log = new AuditLogModel
                            {
                                UserId = line[0],
                                Date = line[1],
                                Message = line[2]
                            };

                            logs.Add(log);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failing row is written to the console and skipped, so the remaining
                        // rows are still read.
                        Console.WriteLine("Error AuditLogsParser - {0}", ex);
                    }
                }

                // The new list replaces any earlier audit logs, even when it is empty.
                run.RunMetaData.AuditLogs = logs;
            }

            return run;
        }

        public override string ToString()
        {
            return this.GetType().Name;
        }
    }
}
