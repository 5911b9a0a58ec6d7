/*
 * Copies a dilution factor onto run locations, matching each data row's first cell to a location's
 * CsvLocation and reading the factor from the third cell.
 */
namespace Obnodex.Core.DataService.LuminexCsv.DataTypeParser
{
    using System.Collections.Generic;
    using System.Linq;
    using System;
    using Logging;
    using Obnodex.Core.LuminexCsv.Models;

    /// <summary>
    /// <see cref="DataTypeParser.DataTypeBase"/> override for adding a dilution factor, if there is one.
    /// </summary>
    public class DilutionFactor : DataTypeBase
    {
        public override string[] Name { get; set; } = new string[] { "Dilution Factor" };

        /// <summary>
        /// Adds the dilution factors to location models.
        /// </summary>
        public override RunModel ParseCsv(List<string[]> csvFile, RunModel run)
        {
            // With two rows or fewer there is no data, so the run is returned unchanged.
            if (csvFile.Count > 2)
            {
                // Removes the two header rows from the caller's own list, so the caller sees it
                // shortened afterwards.
                csvFile.RemoveRange(0, 2);
                foreach (string[] line in csvFile)
                {
                    string location = line[0];
                    // Takes the first location across all plates with that CSV name; rows naming
                    // no known location are ignored.
                    var locationToContain = run.Plates.SelectMany(p => p.Locations.Where(pl => pl.CsvLocation == location)).FirstOrDefault();
                    if (locationToContain != null)
                    {
                        try
                        {
                            // Rows with fewer than three cells are skipped; other errors are
                            // logged and the next row is read.
                            if (line.Count() >= 3)
                            {
                                string dilutionFactor = line[2];
                                locationToContain.DilutionFactor = dilutionFactor;
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.LogError("Error Getting Dilution Factor from CSV", ex);
                        }
                    }
                }
            }
            return run;
        }

        public override string ToString() => GetType().Name;
    }
}
