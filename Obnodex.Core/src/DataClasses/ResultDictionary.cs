using System.Collections.Generic;

namespace Obnodex.Core.DataClasses
{
    /// <summary>
    /// The values of one analyte in one well or sample, by data type; every key starts null.
    /// </summary>
    public class ResultDictionary
    {
        public ResultDictionary(List<string> keys)
        {
            Results = new Dictionary<string, string>();
            foreach (var key in keys)
            {
                Results[key] = null;
            }
        }

        public Dictionary<string, string> Results { get; }
    }
}
