/*
 * Keeps one result dictionary per analyte name, each built from the same list of data type names,
 * and lets callers set a value by data type for a named analyte. The constructor fills
 * AnalyteResults, so every later lookup relies on it having run.
 */
using System.Collections.Generic;
using Obnodex.Core.DataClasses;

namespace Obnodex.Core.LuminexCsv.Models
{
    public class AnalyteDataModel
    {
        public IDictionary<string, ResultDictionary> AnalyteResults { get; internal set; }

        public AnalyteDataModel(List<AnalyteModel> analytes, List<string> dictionaryNames)
        {
            InitializeDataDictionaries(analytes, dictionaryNames);
        }

        private void InitializeDataDictionaries(List<AnalyteModel> analytes, List<string> dataTypeNames)
        {
            AnalyteResults = new Dictionary<string, ResultDictionary>();
            foreach (var analyte in analytes)
            {
                // Duplicate names keep the first entry, and a later analyte with the same name
                // adds nothing.
                if (!AnalyteResults.ContainsKey(analyte.Name))
                    AnalyteResults.Add(analyte.Name, new ResultDictionary(dataTypeNames));
            }
        }

        public bool AddToDataInDicitionary(string dataType, AnalyteModel analyteModel, string value)
        {
            var success = false;
            if (ContainsDataDictionary(analyteModel.Name))
            {
                var dataDictionary = AnalyteResults[analyteModel.Name];
                var key = dataType;
                // An unknown data type writes nothing, yet the method still returns true because
                // the analyte itself was found.
                if (dataDictionary.Results.ContainsKey(key))
                {
                    dataDictionary.Results[key] = value;
                }
                success = true;
            }


            return success;
        }

        public bool ContainsDataDictionary(string dictionaryName)
        {
            return AnalyteResults.ContainsKey(dictionaryName);
        }
    }
}
