using Obnodex.Core.DataService.LuminexCsv;
using Obnodex.Core.DataService.LuminexCsv.DataTypeParser;
using Obnodex.Core.DataService.LuminexCsv.MetaDataParser;
using Obnodex.Core.Logging;
using Obnodex.Core.LuminexCsv.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Obnodex.Core.DataService
{
    public class LuminexDataFileService : IDataFileService
    {
        #region Props and FLDs

        /// <summary>
        /// Static, so every instance and every concurrent Create or CreateAsync call shares one
        /// list, and each Create clears the errors of any call still running.
        /// </summary>
        public static List<string> Errors { get; private set; } = new List<string>();

        public string AbsoluteFilePath { get; set; }
        public string[] CsvFile { get; set; }
        public List<string[]> ProcessedCsv { get; set; }
        private readonly string[] _permissableCountryCodes = new[] { "409", "7F", "804" };

        #endregion Props and FLDs

        #region Ctor

        public LuminexDataFileService(string absoluteFilePath)
        {
            try
            {
                AbsoluteFilePath = absoluteFilePath;
                var csv = System.IO.File.ReadAllLines(absoluteFilePath);
                CsvFile = csv;
                var pCsv = this.ProcessCsv(CsvFile);
                ProcessedCsv = pCsv;
            }
            catch (Exception e)
            {
                // Read and parse failures are swallowed here. ProcessedCsv stays null, and Create
                // uses that to skip ProcessFile.
                Errors.Add(e.Message);
            }
        }

        /// <summary>
        /// Synchronous Create Method for RunModel
        /// </summary>
        /// <param name="absoluteFilePath"></param>
        /// <returns></returns>
        public static RunModel Create(string absoluteFilePath)
        {
            Errors.Clear();
            LuminexDataFileService df = new LuminexDataFileService(absoluteFilePath);
            RunModel run = null;

            // Null only when the constructor failed. An empty file still gives an empty list and
            // goes on to ProcessFile.
            if (df.ProcessedCsv != null)
            {
                run = df.ProcessFile();
            }
            return run;
        }
        /// <summary>
        /// Asynchronous Create Method for RunModel
        /// </summary>
        /// <param name="absoluteFilePath"></param>
        /// <returns></returns>
        public static async Task<RunModel> CreateAsync(string absoluteFilePath)
        {
            Errors.Clear();
            var df = await Task.Run(() =>
            {
                return new LuminexDataFileService(absoluteFilePath);
            });

            RunModel run = null;
            if (df.ProcessedCsv != null)
            {
                run = await df.ProcessFileAsync();
            }
            return run;
        }

        #endregion Ctor

        #region Methods

        /// <summary>
        /// Gets a complete list of the headers defined in the data file.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public List<string> GetAllDataHeaders(List<string[]> data)
        {
            //need to drop the value, just get the headers.
            List<string> headers = data.Select(a => a[0]).ToList();
            //if something doesn't contain a ':' break that, can't colon a comma and be legit.
            var endIndex = headers.FindIndex(a => a.Contains(":")) == -1 ? data.Count : headers.FindIndex(a => a.Contains(":"));
            var lastHeaders = headers.GetRange(0, endIndex);
            var incompleteHeaders = headers.GetRange(endIndex, headers.Count - endIndex).Where(a => a.Contains(":"));
            lastHeaders.AddRange(incompleteHeaders);
            return lastHeaders;
        }

        /// <summary>
        /// Truncates csv string into a 2d array
        /// </summary>
        /// <returns></returns>
        public List<string[]> ProcessCsv()
        {
            return ProcessCsv(CsvFile);
        }

        public List<string[]> ProcessCsv(string[] csv)
        {
            string[] _csv = csv;

            List<string[]> processedCsv = new List<string[]>();

            // Splits only on commas outside double quotes: a comma is a split point when an even
            // number of quote characters follows it to the end of the line. For example a,"b,c",d
            // gives three fields.
            Regex commaMatcher = new Regex(@",(?=(?:[^""]*""[^""]*"")*(?![^""]*""))");

            foreach (string line in _csv)
            {
                List<string> values = (commaMatcher.Split(line)).ToList();
                if (values.Count > 0)
                {
                    for (int i = 0; i < values.Count; i++)
                    {
                        // One leading and one trailing quote are stripped per field; quotes inside
                        // the field stay as they are.
                        values[i] = values[i].StartsWith('"') ? values[i].Remove(0, 1) : values[i];
                        values[i] = values[i].EndsWith('"') ? values[i].Remove(values[i].Length - 1) : values[i];
                        values[i] = values[i].Trim();
                    }
                    // Rows whose first cell is blank are dropped, so blank lines and rows like
                    // ",,," never reach the block parsers.
                    if (!string.IsNullOrWhiteSpace(values[0]))
                    {
                        processedCsv.Add(values.ToArray());
                    }
                }
            }
            // The property is overwritten as a side effect, so later GetPertinentProcessedCsvData
            // calls always read the last processed input.
            ProcessedCsv = processedCsv;
            return processedCsv;
        }

        /// <summary>
        /// Processes the file. Method splits the processed csv into parts pertaining to certain blocks of information. Those blocks are then passed into parsing methods.
        /// </summary>
        /// <returns></returns>
        public RunModel ProcessFile()
        {
            try
            {
                RunModel run = this.CreateRunModel(ProcessedCsv);
                this.FillRunMetaData(ProcessedCsv, ref run);
                this.FillPlateData(ProcessedCsv, ref run);

                var crc = CalculateCrc32(AbsoluteFilePath);
                run.CalculatedCrc32 = $"0x{crc.ToString("X")}";
                // The stored value keeps its "0x" prefix, which Convert.ToUInt32 with base 16
                // accepts. If it was never set, a null value converts to 0 rather than throwing.
                var provCrc = Convert.ToUInt32(run.FileCrc32, 16);

                // A mismatch only sets the flag; the run is still returned.
                run.DataIntegrity = crc == provCrc ? true : false;

                // The region check runs after the whole file has been parsed; a failure throws
                // that work away and returns null, with the reason left in Errors.
                if (!FileLoadChecks())
                {
                    return null;
                }

                return run;
            }
            catch (Exception e)
            {
                Errors.Add(e.Message);
                return null;
            }
        }

        /// <summary>
        /// Processes the file in an asyncronous way. This method does not provide greater levels of throughput. It should be used to improve user experience performance in UI based applications that would otherwise have the method run on the UI thread.
        /// </summary>
        /// <returns></returns>
        public async Task<RunModel> ProcessFileAsync()
        {
            return await Task.Run(() =>
            {
                try
                {
                    var run = ProcessFile();
                    return run;
                }
                catch (Exception e)
                {
                    Errors.Add(e.Message);
                    return null;
                }
            });
        }

        protected RunModel CreateRunModel(List<string[]> ProcessedCsv)
        {
            //find the dttm block...
            var dataTypeBlock = GetPertinentProcessedCsvData("DataType:", "DataType:", -1, -1);
            List<AnalyteModel> analyteModels = new List<AnalyteModel>();
            List<LocationModel> locationModels = new List<LocationModel>();
            List<PlateModel> plateModels = new List<PlateModel>();
            List<SampleModel> sampleModels = new List<SampleModel>();
            int totalPlates = 0;

            foreach (var line in dataTypeBlock.Skip(1))
            {
                //we skip header -- "Location","Sample","Bead","Analyte","Total Events","Result","%Agg Beads","Avg Net MFI"
                //Start from Index 2 for the analytes
                if (line[0].Contains("Location") && line[1].Contains("Sample"))
                {
                    for (var i = 2; i < line.Length; i++)
                    {
                        analyteModels.Add(new AnalyteModel()
                        {
                            Name = line[i]
                        });
                    }

                    // Only the first "Total Events" column is removed.
                    if (analyteModels.Any(a => a.Name == "Total Events"))
                    {
                        //dealing with an anomaly -- remove Total Events analyte from collection. 20u-style where Total Events are first field rather that 20p; 20p;405;
                        var removeable = analyteModels.First(a => a.Name == "Total Events");
                        analyteModels.Remove(removeable);
                    }

                    //need to remove whitespace headers from analytes.. the 20u panel type has a trailing comma at the end of the header which will register as being another analyte...need to get rid of it.
                    if (analyteModels.Any(a => string.IsNullOrWhiteSpace(a.Name)))
                    {
                        if (analyteModels.Any(a => string.IsNullOrWhiteSpace(a.Name)))
                        {
                            // Drops blank analyte names left by a trailing comma in the header
                            // row.
                            analyteModels = analyteModels.Where(a => !string.IsNullOrWhiteSpace(a.Name)).ToList().ToList();
                        }
                    }
                }
                else if (line.Length > 2)
                {
                    var sample = new SampleModel(analyteModels) { SampleName = line[1] };
                    //add sample models to collection of samples
                    if (!sampleModels.Any(s => s.SampleName == sample.SampleName))
                    {
                        sampleModels.Add(sample);
                    }

                    //ModelNumber starts @ index 2 -> skip Location and SampleName
                    locationModels.Add(new LocationModel(analyteModels)
                    {
                        CsvLocation = line[0],      // 1(1,x)
                        TotalEvents = int.TryParse(line[line.Length - 1], out int val) ? val.ToString() : "", //Possible to have group locations on separate lines -- don't have totalEvents leftover.
                        SampleName = sample.SampleName
                    });

                    //Locations are in the 1(1,x) 1(2,x) 1(3,x) format -- TR Panels are formated 1(5,x) 1(2,x)
                    //This gets the max value
                    var aloc = line[0];
                    // For "1(3,x)" this takes the text between "(" and the first ",", giving 3.
                    // Each row that parses raises totalPlates to the largest value seen so far.
                    var firstBracket = line[0].IndexOf("(") + 1;
                    var secondBracket = line[0].IndexOf(",");
                    if (int.TryParse(aloc.Substring(firstBracket, secondBracket - firstBracket), out int result))
                    {
                        totalPlates = Math.Max(totalPlates, result);
                    }
                }
            }
            //foreach plate
            for (int i = 1; i <= totalPlates; i++)
            {
                //create plateProps
                PlateModel plate = new PlateModel();

                plate.PlateId = i.ToString();
                //fill plateProps
                var locsForPlate = locationModels.Where(l => l.LocationId.Substring(0, l.LocationId.IndexOf(",")) == i.ToString()).ToList();
                plate.Locations = locsForPlate;
                //add plate to plateModels
                plateModels.Add(plate);
            }
            //create and fill RunModel
            RunModel run = new RunModel()
            {
                Plates = plateModels,
                Analytes = analyteModels,
                Samples = sampleModels
            };

            try
            {
                // The CRC value is read from the first cell of the row right after "-- CRC --",
                // with any "CRC32:" label removed. If the marker is missing, the error is recorded
                // and FileCrc32 stays unset.
                var locCRC = ProcessedCsv.IndexOf(ProcessedCsv.Where(pc => pc[0] == "-- CRC --").First());
                var theCRC = "0x" + ProcessedCsv.ElementAt(locCRC + 1)[0].Replace("CRC32:", "").Trim();
                run.FileCrc32 = theCRC;
            }
            catch (Exception e)
            {
                Errors.Add(e.Message);
                Logger.LogError("CRC Parse Error", e);
            }

            return run;
        }

        protected bool FillRunMetaData(List<string[]> ProcessedCsv, ref RunModel run)
        {
            var data = GetPertinentProcessedCsvData("Program", "DataType:", -1, -1);

            for (int i = 0; i < data.Count; i++)
            {
                var temp = data[i].ToList();
                // Trailing empty cells are cut from each metadata row, so the Length checks below
                // count only real values. A row of all empty cells becomes empty.
                int index = temp.FindLastIndex(a => a != "") + 1;
                temp.RemoveRange(index, temp.Count - index);
                data[i] = temp.ToArray();
            }

            bool status = FillSimpleRunMetaData(data, ref run);
            bool statusMore = FillComplexRunMetaData(data, ref run);
            return status && statusMore;
        }

        protected bool FillSimpleRunMetaData(List<string[]> data, ref RunModel run)
        {
            var headers = GetAllDataHeaders(data);
            headers.RemoveAll(a => a.Contains(':'));

            RunMetaDataModel rundata = run.RunMetaData;

            PropertyInfo[] rundataProps = rundata.GetType().GetProperties();
            rundata.AbsoluteFilePath = AbsoluteFilePath;
            //for each ReadPlateMetaData in model
            foreach (PropertyInfo prop in rundataProps)
            {
                string propertyName = prop.Name;
                // -- get type from prop, parse value from readerData based on prop.Type
                var propType = prop.GetType();
                string dataTypeName = prop.PropertyType.Name;

                // A property matches the first row whose first cell contains its name with
                // underscores read as spaces, so a short name can match a longer header.
                var d = data.Find(l => l[0].Contains(propertyName.Replace("_", " ")));
                if (d != null)
                {
                    dynamic analyzedData;
                    // Non-string properties with several values get alternating key/value pairs.
                    // For ["X","a","1","b","2"] this gives {a:"1", b:"2"}. A repeated key makes
                    // Add throw, which is not caught here.
                    if (d.Length > 2 && dataTypeName != "String")
                    {
                        Dictionary<string, object> dict = new Dictionary<string, object>();
                        for (int i = 1; i < d.Length - 1; i += 2)
                        {
                            dict.Add(d[i], d[i + 1]);
                        }
                        analyzedData = dict;
                    }
                    else if (d.Length > 2)
                    {
                        string y = "";
                        var newd = d.Skip(1);
                        foreach (string a in newd)
                        {
                            // Several values for a string property are joined with tabs; Trim
                            // removes the tab after the last one.
                            y = y + a + "\t";
                        }
                        analyzedData = y.Trim();
                    }
                    else if (d.Length == 2)
                    {
                        analyzedData = d[1];
                    }
                    else if (d.Length == 1 && !d[0].Contains(":"))
                    {
                        analyzedData = "";
                    }
                    else
                    {
                        analyzedData = null;
                    }

                    try
                    {
                        if (analyzedData != null)
                        {
                            PropertyInfo runProperty = rundata.GetType().GetProperty(propertyName);
                            runProperty.SetValue(rundata, analyzedData);
                            // Headers filled successfully are removed, so the remaining ones are
                            // printed below as having no matching property.
                            headers.Remove(propertyName.Replace("_", " "));
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.LogError("PlateMetaData Error Adding - " + propertyName + "\r\n" + e.Message, e);
                    }
                }
            }
            Console.WriteLine(AbsoluteFilePath);
            foreach (var header in headers)
            {
                Console.WriteLine("No Appropriate Property -{0}", header);
            }
            return true;
        }

        /// <summary>
        /// Fills RunMetaData for properties that either contain more than a string value or are otherwise more complex than a simple 'fill' and need it's own Parser class.
        /// </summary>
        /// <param name="data"></param>
        /// <param name="run"></param>
        /// <returns></returns>
        protected bool FillComplexRunMetaData(List<string[]> data, ref RunModel run)
        {
            //this assembly
            var assembly = Assembly.GetExecutingAssembly();

            // Every type in the MetaDataParser namespace whose base type name contains "MetaData"
            // is created with a parameterless constructor and given the whole metadata block. Each
            // one can replace run.
            var types = assembly.GetTypes().Where(t => t.Namespace != null && t.Namespace.Contains(".DataService.LuminexCsv.MetaDataParser") && t.BaseType.ToString().Contains("MetaData"));

            foreach (var type in types)
            {
                //create instance
                dynamic typeInstance = Activator.CreateInstance(type);
                try
                {
                    // ParseCsv is bound at run time; a missing method or a failure inside one
                    // parser is logged and the others still run.
                    run = typeInstance.ParseCsv(data, run);
                }
                catch (Exception e)
                {
                    Logger.LogError("Model Is Not Parsing Implementation", e);
                }
            }
            return true;
        }

        protected bool FillPlateData(List<string[]> ProcessedCsv, ref RunModel run)
        {
            var data = GetPertinentProcessedCsvData(out int previousIndex, "DataType:", "DataType:", -1, -1);
            var typeLine = data.Find(l => l[0].Contains("DataType:"));
            var doContinue = true;

            if (typeLine != null)
            {
                while (doContinue)
                {
                    // A negative previousIndex means this block reaches the end of the file, so
                    // this pass is the last one.
                    if (previousIndex < 0)
                    {
                        doContinue = false;
                    }

                    var datatype = typeLine[1];
                    dynamic analyzedData = null;

                    var models = run.Analytes;

                    var assembly = Assembly.GetExecutingAssembly();

                    var types = assembly.GetTypes().Where(t => t.Namespace != null && t.Namespace.Contains(".DataService.LuminexCsv.DataTypeParser"));
                    foreach (var type in types.Where(d => d.BaseType.ToString().Contains("DataType")))
                    {
                        analyzedData = null;
                        if (type.Name != "DataType")
                        {
                            dynamic typeInstance = Activator.CreateInstance(type);
                            //create instance

                            if (Array.IndexOf(typeInstance.Name, datatype) >= 0)
                            {
                                analyzedData = typeInstance;
                                break;
                            }
                        }
                    }
                    if (analyzedData != null)
                    {
                        run = analyzedData.ParseCsv(data, run);
                    }
                    else
                    {
                        Console.WriteLine("No Appropriate Model Found - {0}", datatype);
                    }

                    if (doContinue)
                    {
                        // The next block starts at the previous block's end, which is the next
                        // "DataType:" row.
                        data = GetPertinentProcessedCsvData(out previousIndex, "DataType:", "DataType:", previousIndex, -1);
                        typeLine = data.Find(l => l[0].Contains("DataType:"));
                    }
                }
            }

            return true;
        }

        protected List<string[]> GetPertinentProcessedCsvData(string StartTerm = "", string EndTerm = "", int startIndex = -1, int lastIndex = -1)
        {
            int size = ProcessedCsv.Count;

            // Matches a row only when one of its cells equals the term exactly. The -1 defaults
            // mean "search", so an explicit start or end of -1 cannot be passed.
            int firstIndex = startIndex == -1 ? ProcessedCsv.FindIndex(l => l.Contains(StartTerm)) : startIndex;
            int endIndex = lastIndex == -1 ? ProcessedCsv.FindIndex(firstIndex + 1, l => l.Contains(EndTerm)) : lastIndex;

            // If the end term is not found, the block runs to the end of the list. If the start
            // term is not found, an empty list is returned.
            if (endIndex == -1)
            {
                endIndex = size;
            }
            var metaBlock = new List<string[]>();

            if (firstIndex >= 0)
            {
                metaBlock = ProcessedCsv.GetRange(firstIndex, endIndex - firstIndex);
            }

            return metaBlock;
        }

        /// <summary>
        /// Gets a section of the ProcessedCSV for a given set of start and stop terms.
        /// </summary>
        /// <param name="previousIndex"></param>
        /// <param name="StartTerm"></param>
        /// <param name="EndTerm"></param>
        /// <param name="startIndex"></param>
        /// <param name="lastIndex"></param>
        /// <returns></returns>
        protected List<string[]> GetPertinentProcessedCsvData(out int previousIndex, string StartTerm = "", string EndTerm = "", int startIndex = -1, int lastIndex = -1)
        {
            int size = ProcessedCsv.Count;

            int firstIndex = startIndex == -1 ? ProcessedCsv.FindIndex(l => l.Contains(StartTerm)) : startIndex;
            int endIndex = lastIndex == -1 ? ProcessedCsv.FindIndex(firstIndex + 1, l => l.Contains(EndTerm)) : lastIndex;

            // Records the end before it is replaced by the list size, so callers get -1 when no
            // further block follows.
            previousIndex = endIndex;

            if (endIndex == -1)
            {
                endIndex = size;
            }
            var block = new List<string[]>();

            if (firstIndex >= 0)
            {
                block = ProcessedCsv.GetRange(firstIndex, endIndex - firstIndex);
            }

            return block;
        }

        /// <summary>
        /// Calculates the cyclic redundancy check (crc) value of the data file to check that the data has not been altered.
        /// </summary>
        /// <param name="absoluteFilePath"></param>
        /// <returns></returns>
        public uint CalculateCrc32(string absoluteFilePath)
        {
            var allText = System.IO.File.ReadAllText(absoluteFilePath);
            int pos = allText.IndexOf("-- CRC --");

            if (pos >= 0)
            {
                // Everything from the CRC marker onward is excluded from the checksum. pos - 2
                // also drops the CRLF before the marker and the next line adds it back. A marker
                // at position 0 or 1 makes Remove throw on a negative index.
                allText = allText.Remove(pos - 2); //(pos - 2) --'\r\n'
                allText += "\r\n";
            }

            // The hash is taken over the UTF-8 re-encoding of the decoded text, not the raw file
            // bytes, so any change in encoding or line endings changes the result.
            return Crc32.Compute(Encoding.UTF8.GetBytes(allText));
        }

        /// <summary>
        /// All file load checks should occur in this method.
        /// Load checks are prerequisites for application operation.
        /// The methods will throw a series of Errors that will contain relevant Error messages and a log file should be created in a relevant location.
        /// </summary>
        /// <returns></returns>
        private bool FileLoadChecks()
        {
            string errorFiles;
            var countryValid = RegionCodeCheck(out errorFiles);
            if (!countryValid)
            {
                Errors.Add($"Country Code '{errorFiles}' Not Supported!");
            }
            return countryValid;
        }

        /// <summary>
        /// Confirms that the machine has performed an analysis on a supported platform.
        /// </summary>
        /// <param name="countryCode"></param>
        /// <returns></returns>
        private bool RegionCodeCheck(out string countryCode)
        {
            bool success = false;
            // Only rows whose first cell is exactly "Country Code" are checked. A row is accepted
            // when any of its cells, the label included, matches a permitted code ignoring case.
            var countryCodes = ProcessedCsv.Where(csv => csv.ElementAt(0).Equals("Country Code"));
            countryCode = "";
            if (countryCodes.Any())
            {
                foreach (var codes in _permissableCountryCodes)
                {
                    success = countryCodes
                                    .SelectMany(cc => cc.Where(l => l.Any()))
                                    .Any(cc => cc.Equals(codes, StringComparison.InvariantCultureIgnoreCase));
                    if (success)
                    {
                        break;
                    }
                }

                // Reports the second cell of the first Country Code row; if that row has one cell,
                // null is reported.
                countryCode = countryCodes
                                .Where(c => c.Count() > 0)
                                .FirstOrDefault()
                                .ElementAtOrDefault(1);
            }
            return success;
        }
        #endregion Methods
    }
}
