using System;
using Jaldevan.Core.Data;
using Newtonsoft.Json;
using Obnodex.Core.DataClasses.RunInfo;
using Obnodex.Core.LuminexCsv.Models;
using AnalyteModel = Obnodex.Core.DataClasses.AnalyteModel;

namespace Obnodex.Core.DataClasses
{
    /// <summary>
    /// One open run: its analytes with their points and curves, and its run information. Saved
    /// and reopened as an .obnodex file.
    /// </summary>
    public class RunData : JData, IDisposable
    {
        #region JDataSchemaStuff
        /// <summary>
        /// Format version 4; JData converts the single curve of older files into a list.
        /// </summary>
        protected override int VersionNumberDefault => 4;
        #endregion

        public RunData()
        {
            Analytes = new FullyObservableCollection<AnalyteModel>();
        }

        /// <summary>
        /// Builds the analytes, with their curves calculated, and the run information from an
        /// imported CSV run.
        /// </summary>
        public RunData(RunModel run)
        {
            Analytes = AnalyteModel.CreateListFromRun(run);
            InfoData = InfoHelper.CreateInfoFromRun(run);
        }

        public FullyObservableCollection<AnalyteModel> Analytes { get; set; }

        public InfoDataModel InfoData { get; set; }

        /// <summary>
        /// Path of the file this run was last loaded from or saved to; not saved in the file.
        /// </summary>
        [JsonIgnore]
        public string LastLoadOrSaveFilePath { get; set; }

        protected override void OnLoadFromFile(string filePath)
        {
            LastLoadOrSaveFilePath = filePath;
        }

        protected override void OnSaveToFile(string filePath)
        {
            LastLoadOrSaveFilePath = filePath;
        }

        public void Dispose()
        {
            Analytes?.Clear();
            Analytes = null;
            InfoData = null;
        }
    }
}
