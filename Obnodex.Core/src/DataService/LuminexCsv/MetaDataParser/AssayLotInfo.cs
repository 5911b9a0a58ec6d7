/*
 * Takes the rows after the "AssayLotInfo:" title and regroups them into dictionaries. Each
 * dictionary is opened by a row containing both "LotNumber" and "ExpirationDate" and filled column
 * by column from the rows after it.
 */
using System.Collections.Generic;

namespace Obnodex.Core.DataService.LuminexCsv.MetaDataParser
{
    public class AssayLotInfo : MetaData
    {
        public override string Name { get; set; } = "AssayLotInfo:";

        public override Obnodex.Core.LuminexCsv.Models.RunModel ParseCsv(List<string[]> data, Obnodex.Core.LuminexCsv.Models.RunModel run)
        {
            var relevantData = GetRelevantMetaDataFromCsv(data, Name);

            List<string> identifierKeysForNewDictionaryCal = new List<string> { "LotNumber", "ExpirationDate" };
            var parsedData = ParseRelevantMetaDataChangingDataFormat(relevantData, identifierKeysForNewDictionaryCal);

            // An absent or empty section leaves any existing assay lot info in place.
            if (parsedData.Count > 0)
            {
                run.RunMetaData.AssayLotInfo = parsedData;
            }

            return run;
        }
    }

}
