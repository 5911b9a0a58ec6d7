/*
 * Attaches status and message pairs from this section to matching error locations on the run,
 * adding one ErrorModel per data row.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obnodex.Core.DataService.LuminexCsv.DataTypeParser
{
    using Obnodex.Core.LuminexCsv.Models;

    public class WarningsErrors : DataTypeBase
    {
        public override string[] Name { get; set; } = new string[] { "Warnings/Errors" };

        public override RunModel ParseCsv(List<string[]> csvFile, RunModel run)
        {
            // The first two rows are skipped as headers; each row's first cell names the location,
            // and rows naming unknown locations are skipped.
            foreach (string[] line in csvFile.Skip(2))
            {
                if (run.ErrorLocationExistsOnPlate(line[0]))
                {
                    try
                    {
                        var locationToMatch = run.GetErrorLocationByName(line[0]);
                        // The list is created only when missing, so several rows for one location
                        // add up in the same list.
                        if (locationToMatch.Errors == null)
                            locationToMatch.Errors = new List<ErrorModel>();
                        // Column 1 becomes the status and column 2 the message; rows with fewer
                        // than three cells are only printed.
                        if (line.Count() >= 3)
                        {
                            locationToMatch.Errors.Add(new ErrorModel
                            {
                                Status = line[1],
                                Message = line[2]
                            });
                        }
                        else
                        {
                            foreach(string ln in line)
                                Console.WriteLine(ln);
                        }
                    }
                    catch(Exception ex)
                    {
                        // A failure is printed and parsing moves on to the next row.
                        Console.WriteLine($"WarningsErrors Error\r\n{ex}");
                    }
                }
            }
            return run;
        }

        public override string ToString() => GetType().Name;
    }
}
