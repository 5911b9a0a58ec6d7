/*
 * Base for parsers that each read one section of an exported CSV, given as rows already split into
 * cells, and write its values into a shared RunModel. The run is changed in place and then
 * returned. Subclasses implement ParseCsv, mostly by calling one of the protected loops, and their
 * ToString result names the dictionary key or property that receives the values. The analyte loops
 * first call GetAnalyteOrder, which reads analyte names from the second row. They then pair each
 * value cell with an analyte by position, so value columns must line up with the analyte headers.
 */
using Obnodex.Core.Logging;
using Obnodex.Core.LuminexCsv.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Obnodex.Core.DataService.LuminexCsv.DataTypeParser
{
    public abstract class DataTypeBase
    {
        /// <summary>
        /// One or more strings naming the Data Types that the CSV module options will output, e.g. Mean, Median, Net MFI.
        /// </summary>
        public abstract string[] Name { get; set; }

        /// <summary>
        /// Parses the Data Type's matching CSV.
        /// </summary>
        public abstract RunModel ParseCsv(List<string[]> data, RunModel run);

        /// <summary>
        /// Looping Method used for CSV files with multiple "Location, etc." header types.
        /// </summary>
        protected RunModel LocationSampleAnalyteLoop(List<string[]> data, RunModel run)
        {
            // Runs only when some row starts with a Location cell followed by a Sample cell;
            // otherwise the run is returned unchanged.
            if (data.Find(l => l[0].Contains("Location") && (l[1].Contains("Sample"))) != null)
            {
                List<AnalyteModel> analyteOrder = GetAnalyteOrder(data, run);
                // The first two rows are skipped as headers; each later row holds location, sample
                // name, then one value per analyte.
                foreach (string[] line in data.Skip(2))
                {
                    var location = line[0];
                    if (run.LocationExistsOnPlates(location))
                    {
                        var locationModel = run.GetLocationByName(location);
                        var sampleName = line[1];
                        // A row is used only when its sample name matches the sample the run holds
                        // for that location.
                        if(locationModel.SampleName == sampleName)
                        {
                            var sampleModel = run.Samples.FirstOrDefault(s => s.SampleName == sampleName);
                            // Dropping the location and sample cells makes arr[z] line up with
                            // analyteOrder[z]; a row A1, S1, 12, 30 gives 12 to the first analyte
                            // and 30 to the second.
                            string[] arr = line.Skip(2).ToArray();
                            for (int z = 0; z < analyteOrder.Count; z++)
                            {
                                // This guard compares against arr, so a row with fewer values
                                // than analytes stops before indexing past the end of
                                // arr.
                                if (z > arr.Length - 1)
                                    break;
                                // When adding to the location's results returns false, the value
                                // goes into that sample's averaged data under the same key
                                // instead.
                                if(!locationModel.LocationResults.AddToDataInDicitionary(ToString(), analyteOrder[z], arr[z]))
                                {
                                    sampleModel.AverageAnalyteData.AddToDataInDicitionary(ToString(), analyteOrder[z], arr[z]);
                                }
                            }
                        }
                    }
                }
            }
            return run;
        }
        
        /// <summary>
        /// For each row whose first cell is a plate location, sets the location property named by
        /// ToString to each cell after the second in turn; each SetValue overwrites the last, so a
        /// row A1, S1, 5, 7 leaves the property at 7.
        /// </summary>
        protected RunModel LocationSampleLoop(List<string[]> data, RunModel run)
        {
            foreach (string[] line in data.Skip(2))
            {
                var location = line[0];
                if (run.LocationExistsOnPlates(location))
                {
                    var locationModel = run.GetLocationByName(location);
                    
                    PropertyInfo info = locationModel.GetType().GetProperty(ToString());
                    string[] arr = line.Skip(2).ToArray();
                    for (int z = 0; z < arr.Length; z++)
                    {
                        info.SetValue(locationModel, arr[z]);
                    }
                }
            }
            return run;
        }

        /// <summary>
        /// Looping Method used for CSV files with a "Sample, etc." header type.
        /// </summary>
        protected RunModel SampleAnalyteLoop(List<string[]> data, RunModel run, string header = "Sample")
        {
            // If no row starts with the header, Find returns null, IndexOf gives -1, and Skip(0)
            // then processes every row.
            var index = data.IndexOf(data.Find(l => l[0].Contains(header)));

            List<AnalyteModel> analyteOrder = GetAnalyteOrder(data, run);
            var allSamples = run.Samples;
            foreach (string[] line in data.Skip(index + 1))
            {
                // The first cell is the sample name, and every location holding that sample
                // receives the values.
                var locationsRelevant = run.GetLocationsOfSample(line[0]);
                var samples = run.Samples;
                for (int n = 0; n < analyteOrder.Count; n++)
                {
                    foreach (LocationModel location in locationsRelevant)
                    {
                        var sampleByName = samples.First(s => s.SampleName == location.SampleName);
                        // Values start at column 1, so analyte n reads line[n + 1]; a row of
                        // length 4 fills analytes 0 to 2 and breaks at n = 3.
                        if (n >= line.Length - 1)
                            break;
                        sampleByName.AverageAnalyteData.AddToDataInDicitionary(ToString(), analyteOrder[n], line[n + 1]);
                    }
                }
            }
            return run;
        }

        /// <summary>
        /// For each category, finds the first row whose first cell contains it and sets the analyte
        /// property of the same name to the following cells, in analyte order.
        /// </summary>
        protected RunModel AnalyteLoop(List<string[]> data, RunModel run, List<string> dataCategories)
        {
            string[] headers = data.Find(l => l[0].Contains("Analyte"));
            
            List<AnalyteModel> analyteOrder = GetAnalyteOrder(data, run);
            foreach (string dataCategory in dataCategories)
            {
                headers = data.Find(l => l[0].Contains(dataCategory));
                if (headers != null)
                {
                    int ct = 0;
                    foreach (string value in headers.Skip(1))
                    {
                        try
                        {
                            var analyte = run.Analytes.First(a => a.Name == analyteOrder[ct].Name);
                            if (analyte != null)
                                analyte.GetType().GetProperty(dataCategory).SetValue(analyte, value);
                            ct++;
                            if (ct > analyteOrder.Count - 1)
                                break;
                        }
                        catch(Exception ex)
                        {
                            // Any failure, such as an empty analyte order or a missing property,
                            // is printed and ends that category; the next category still runs.
                            Console.WriteLine($"AnalyteLoop - {value.ToString()}\r\n{ex}");
                            break;
                        }
                    }
                }
            }
            return run;
        }
        /// <summary>
        /// Like SampleAnalyteLoop but for sections led by Plate and Sample columns: the sample name
        /// is in column 1 and values start at column 2.
        /// </summary>
        protected RunModel PlateSampleAnalyteLoop(List<string[]> data, RunModel run)
        {
            if (data.Find(l => l[0].Contains("Plate") && (l[1].Contains("Sample"))) != null)
            {
                List<AnalyteModel> analyteOrder = GetAnalyteOrder(data, run);
                foreach (string[] line in data.Skip(2))
                {
                    var locationsRelevant = run.GetLocationsOfSample(line[1]);
                    var samples = run.Samples;
                    for (int n = 0; n < analyteOrder.Count; n++)
                    {
                        foreach (LocationModel location in locationsRelevant)
                        {
                            var sampleByName = samples.First(s => s.SampleName == location.SampleName);
                            // Breaks once line[n + 2] would be past the end; a row of length 5
                            // fills analytes 0 to 2.
                            if (n + 1 >= line.Length - 1)
                                break;
                            sampleByName.AverageAnalyteData.AddToDataInDicitionary(ToString(), analyteOrder[n], line[n + 2]);
                        }
                    }
                }
            }
            return run;
        }

        /// <summary>
        /// Looping Method used for CSV files with a "Reagent, etc." header type.
        /// </summary>
        protected RunModel ReagentLoop(List<string[]> data, RunModel run)
        {
            return SampleAnalyteLoop(data, run, "Reagent");
        }

        /// <summary>
        /// Returns the run's analytes named in the second row, in that row's order; if none are
        /// named there it returns an empty list, and the loops then write nothing.
        /// </summary>
        protected List<AnalyteModel> GetAnalyteOrder(List<string[]> data, RunModel run)
        {
            List<AnalyteModel> analytes = run.Analytes.ToList();
            if (analytes.Select(x => x.Name).Intersect(data.ElementAt(1)).Any())
            {
                List<string> orderedAnalyte = data.ElementAt(1).ToList().Intersect(analytes.Select(o => o.Name).ToList()).ToList();
                // Analytes absent from the header get index -1 and sort first, then are removed
                // below; run analytes IL6, TNF, IL8 with header Location, Sample, TNF, IL6 give
                // IL8, TNF, IL6, then TNF, IL6.
                var distinctMatchingAnalytes = analytes.OrderBy(i => orderedAnalyte.IndexOf(i.Name)).ToList();
                List<string> overlap = distinctMatchingAnalytes.Select(o => o.Name).ToList().Except(orderedAnalyte).ToList();
                foreach (string toRemove in overlap.ToList())
                {
                    var dupAnalyte = distinctMatchingAnalytes.Find(a => a.Name == toRemove);
                    if (dupAnalyte != null)
                        distinctMatchingAnalytes.Remove(dupAnalyte);
                }
                return distinctMatchingAnalytes;
            }
            return new List<AnalyteModel>();
        }
    }
}
