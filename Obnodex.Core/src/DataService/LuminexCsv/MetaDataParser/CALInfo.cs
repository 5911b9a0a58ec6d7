/*
 * Reads the "CALInfo:" section, separates calibration name rows from the tables, turns each table
 * into a column dictionary and labels it with the nearest preceding name. Name rows are recorded
 * with their original positions before they are removed. The tables are then walked in order, with
 * a running row count standing in for where each table began in the original section.
 */
using System.Collections.Generic;
using System.Linq;

namespace Obnodex.Core.DataService.LuminexCsv.MetaDataParser
{
    public class CALInfo : MetaData
    {
        public override string Name { get; set; } = "CALInfo:";

        public override Obnodex.Core.LuminexCsv.Models.RunModel ParseCsv(List<string[]> data, Obnodex.Core.LuminexCsv.Models.RunModel run)
        {
            var relevantData = GetRelevantMetaDataFromCsv(data, Name);

            List<string> identifierKeysForNewDictionaryCal = new List<string> { "Lot", "ExpirationDate", "CalibrationTime" };
            // A name row is either one cell long or has exactly two distinct values, as in
            // ["CAL2", "", ""].
            var deleteHeaders = relevantData.Where(cal => cal.Length == 1 || cal.Distinct().Count() == 2).ToList();
            var indexHeader = new List<System.Tuple<string, int>>();

            foreach (var header in deleteHeaders.ToList()) {
                // Positions are taken before any removal, so they refer to the original section;
                // IndexOf compares arrays by reference and so finds this exact row.
                indexHeader.Add(new System.Tuple<string, int>(header[0], relevantData.IndexOf(header)));
            }

            foreach (var header in deleteHeaders.ToList()) {
                relevantData.Remove(header);
            }

            var parsedData = ParseRelevantMetaDataChangingDataFormat(relevantData, identifierKeysForNewDictionaryCal);
            
            if (parsedData.Count > 0)
            {
                run.RunMetaData.CALInfo = new List<Obnodex.Core.LuminexCsv.Models.CALInfoModel>();
                var calInfo = run.RunMetaData.CALInfo;

                // Position in the original section where the current table's name row sits. The
                // count assumes each table is preceded by exactly one name row and has one header
                // row; any extra row shifts the names of all later tables.
                int countAddedKeys = 0;
                foreach (var metaData in parsedData) {
                    // Rows used by this dictionary: its data rows plus one header row and one title
                    // row. For example, two data rows give 4.
                    int fileAddedKeyCount = metaData.ElementAt(0).Value.Count + 2;

                    string nameCal = "";
                    // Takes the last name whose position is at or before the running count. With
                    // names at 0 and 4 and a first table of two data rows, the first table gets
                    // the name at 0, the count becomes 4, and the second table gets the name at 4.
                    foreach (var header in indexHeader) {
                        if (countAddedKeys > header.Item2) {
                            nameCal = header.Item1;
                        }
                        else if (countAddedKeys < header.Item2) {
                            break;
                        }
                        else {
                            nameCal = header.Item1;
                        }
                    }

                    // The count advances only after the lookup; advancing it first would match
                    // each table against the start of the next one.
                    countAddedKeys += fileAddedKeyCount;

                    var model = new Obnodex.Core.LuminexCsv.Models.CALInfoModel
                    {
                        CalibrationName = nameCal,
                        CalibrationData = metaData,
                    };
                    calInfo.Add(model);
                }
            }

            return run;
        }
    }
}
