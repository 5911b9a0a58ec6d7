/*
 * Base for metadata section parsers: subclasses supply a title and a ParseCsv, and can use two
 * helpers. GetRelevantMetaDataFromCsv cuts out the rows of one titled section.
 * ParseRelevantMetaDataChangingDataFormat turns those rows into a list of dictionaries, one per
 * table, each mapping a column header to that column's values.
 */
using System.Collections.Generic;
using System.Linq;

namespace Obnodex.Core.DataService.LuminexCsv.MetaDataParser
{
    public abstract class MetaData
    {
        public abstract string Name { get; set; }
        public abstract Obnodex.Core.LuminexCsv.Models.RunModel ParseCsv(List<string[]> csvFile, Obnodex.Core.LuminexCsv.Models.RunModel run);
        public virtual List<string[]> GetRelevantMetaDataFromCsv(List<string[]> data, string headerName)
        {
            // Adding 1 skips the title row and also turns a missing title (index -1) into 0, which
            // the check below treats as not found.
            var indexHeader = data.IndexOf(data.Find(d => d[0].Contains(headerName))) + 1;
            if (indexHeader > 0)
            {
                // Both searches start after the title, so a title that itself contains ":" does
                // not end its own section at once.
                var indexNextSamplesHeader = data.FindIndex(indexHeader, d => d[0].Contains("Samples"));
                if (indexNextSamplesHeader < 0)
                {
                    indexNextSamplesHeader = data.Count;
                }
                var indexNewMetaDataHeader = data.FindIndex(indexHeader, d => d[0].Contains(":"));
                if (indexNewMetaDataHeader < 0)
                {
                    indexNewMetaDataHeader = int.MaxValue;
                }
                // If neither a "Samples" row nor a ":" row follows, the section runs to the end
                // of the data.
                var indexEnd = indexNextSamplesHeader < indexNewMetaDataHeader ? indexNextSamplesHeader : indexNewMetaDataHeader;

                // Title at row 3, the next ":" row at 7 and "Samples" at 10 give rows 4 to 6; a
                // title on the last row gives an empty range.
                return data.GetRange(indexHeader, indexEnd - indexHeader);
            }

            return new List<string[]>();
        }
        public virtual List<Dictionary<string, List<string>>> ParseRelevantMetaDataChangingDataFormat(List<string[]> parsedData, List<string> identifierKeysForNewDictionary)
        {
            List<Dictionary<string, List<string>>> convertedData = new List<Dictionary<string, List<string>>>();

            if (parsedData.Count > 0)
            {
                foreach (var fileData in parsedData)
                {

                    // A row holding every identifier key is a header row, because Except then
                    // leaves nothing. It starts a new dictionary keyed by its cells, and a
                    // repeated cell value in such a row makes Dictionary.Add throw.
                    if (!identifierKeysForNewDictionary.Except(fileData).Any())
                    {
                        var dicRaw = new Dictionary<string, List<string>>();
                        foreach (var header in fileData)
                        {
                            dicRaw.Add(header, new List<string>());
                        }
                        convertedData.Add(dicRaw);
                        continue;
                    }

                    // Every other row belongs to the latest dictionary, so the first row must be a
                    // header row; otherwise the index is -1 and the list indexer throws.
                    int listCount = convertedData.Count - 1;
                    for (int x = 0; x < convertedData[listCount].Count; x++)
                    {
                        string header = convertedData[listCount].ElementAt(x).Key;

                        string entry = null;
                        // Cells pair with keys by position: a short row records null for missing
                        // columns, and cells past the last key are ignored, so every key's list
                        // grows by one per row. Keys Lot, ExpirationDate, CalibrationTime and row
                        // ["L1", "E1"] add L1, E1 and null.
                        if (x < fileData.Length) {
                            entry = fileData[x];
                        }

                        convertedData[listCount][header].Add(entry);
                    }
                }
            }

            return convertedData;
        }
    }
}
