/*
 * Stores deep copies of one or more MultiAnalytePoint rows, together with the kind of change
 * (HistoryType), the selected field and an optional analyte index. Each row added is copied by
 * serializing it to JSON with Newtonsoft.Json and reading it back, so later edits to the live rows
 * do not alter the snapshot.
 */
using Jaldevan.Core;
using Newtonsoft.Json;
using Obnodex.Core.DataClasses;
using System.Collections.Generic;

namespace Obnodex.Results.Models
{
    public class ResultsHistoryModel
    {
        public enum ResultsHistoryModelType
        {
            None,
            FieldSelector,
            MultiAnalyteIncluded,
            AnalyteIncluded,
            Expanded
        }

        public ResultsHistoryModelType HistoryType { get; set; }

        /// <summary>
        /// Private setter: the constructors assign it, and Add and AddRange append copies rather
        /// than the caller's instances.
        /// </summary>
        public List<MultiAnalytePoint> MultiAnalytePointsSnapShot { get; private set; } = new List<MultiAnalytePoint>();

        public FieldEnum FieldSelector { get; set; }

        public int? AnalyteChangeIndex { get; set; }

        public ResultsHistoryModel()
        {

        }

        public ResultsHistoryModel(MultiAnalytePoint multiAnalytePoint)
        {
            var temp = DeepCopy(multiAnalytePoint);

            MultiAnalytePointsSnapShot = new List<MultiAnalytePoint>() { temp };
        }
        public ResultsHistoryModel(List<MultiAnalytePoint> multiAnalyteList)
        {
            MultiAnalytePointsSnapShot = DeepCopy(multiAnalyteList);
        }

        public void Add(MultiAnalytePoint multiAnalytePoint)
        {
            var temp = DeepCopy(multiAnalytePoint);
            MultiAnalytePointsSnapShot.Add(temp);
        }

        public void AddRange(List<MultiAnalytePoint> multiAnalytePoints)
        {
            var temp = DeepCopy(multiAnalytePoints);
            MultiAnalytePointsSnapShot.AddRange(temp);
        }

        /// <summary>
        /// The copy holds only what Newtonsoft.Json writes and reads back through public
        /// properties, and the property setters run on the new object while it is filled.
        /// </summary>
        private MultiAnalytePoint DeepCopy(MultiAnalytePoint obj)
        {
            return JsonConvert.DeserializeObject<MultiAnalytePoint>(JsonConvert.SerializeObject(obj));
        }
        private List<MultiAnalytePoint> DeepCopy(List<MultiAnalytePoint> obj)
        {

            return JsonConvert.DeserializeObject<List<MultiAnalytePoint>>(JsonConvert.SerializeObject(obj));

        }

        public string ToJson()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
