using System.Collections.Generic;
using System.IO;

namespace Obnodex.Core.LuminexCsv.Models
{
    /// <summary>
    /// Run header data read from an instrument results file, kept mostly as raw strings.
    /// </summary>
    public class RunMetaDataModel
    {
        private string _absoluteFileName;

        /// <summary>
        /// Full path to the file where the data was imported from
        /// </summary>
        public string AbsoluteFilePath
        {
            get => _absoluteFileName;
            set
            {
                // FileName always follows the path, because it can only be set from outside
                // through this setter.
                _absoluteFileName = value;
                FileName = Path.GetFileName(_absoluteFileName);
            }
        }

        /// <summary>
        /// The name of the file that the data was imported from
        /// </summary>
        public string FileName { get; internal set; }

        /// <summary>
        /// Name of the program that the test was run on.
        /// </summary>
        public string Program { get; set; }

        /// <summary>
        /// Build number of the program that was used.
        /// </summary>
        public string Build { get; set; }

        /// <summary>
        /// Date of the test being run.
        /// </summary>
        public string Date { get; set; }

        /// <summary>
        /// The Serial Number of the instrument the test was performed on.
        /// </summary>
        public string SN { get; set; }

        /// <summary>
        /// Batch number assigned to the run from Xponent software.
        /// </summary>
        public string Batch { get; set; }

        /// <summary>
        /// Version of the software that was used to run the test.
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// The initials of the user operating the software.
        /// </summary>
        public string Operator { get; set; }
        /// <summary>
        /// These fields hold the raw text read from the file, with no parsing or checks.
        /// </summary>
        public string ComputerName { get; set; }
        public string Country_Code { get; set; }
        public string ProtocolName { get; set; }
        public string ProtocolVersion { get; set; }
        public string ProtocolDescription { get; set; }
        public string ProtocolDevelopingCompany { get; set; }
        public string PanelName { get; set; }
        public string MaxSampleUptakeVolume { get; set; }
        public string SampleVolume { get; set; }
        public string SampleWash { get; set; }
        public string DDGate { get; set; }
        public string SampleTimeout { get; set; }
        public string BatchStartTime { get; set; }
        public string BatchStopTime { get; set; }
        public string BatchDescription { get; set; }
        /// <summary>
        /// Values are kept as loose objects, so readers must cast them to the type they expect.
        /// </summary>
        public Dictionary<string, object> ProtocolPlate { get; set; }
        public Dictionary<string, object> ProtocolMicrosphere { get; set; }
        public string ProtocolReporterGain { get; set; }
        public string ProtocolAnalysis { get; set; }
        public string NormBead { get; set; }
        public string ProtocolHeater { get; set; }
        public string ProtocolOperatingMode { get; set; }
        public string BeadType { get; set; }
        public string PrePlateRoutine { get; set; }
        public string PostPlateRoutine { get; set; }
        public string PostWellRoutine { get; set; }
        public string PlateReadDirection { get; set; }
        public Dictionary<string, string> MostRecentCalibrationAndVerificationResults { get; set; }
        public List<CALInfoModel> CALInfo { get; set; }
        /// <summary>
        /// Each entry maps a name to a list of values; the key format comes from the source file.
        /// </summary>
        public List<Dictionary<string, List<string>>> AssayLotInfo { get; set; }
        public IEnumerable<AuditLogModel> AuditLogs { get; set; }
        public string Samples { get; set; }
    }

    /// <summary>
    /// Calibration name with its data rows, keyed by column name.
    /// </summary>
    public class CALInfoModel
    {
        public string CalibrationName { get; set; }
        public Dictionary<string, List<string>> CalibrationData { get; set; }
    }
}
