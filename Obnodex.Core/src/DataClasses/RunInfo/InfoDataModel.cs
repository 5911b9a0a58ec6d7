using System.Collections.Generic;

namespace Obnodex.Core.DataClasses.RunInfo
{
    /// <summary>
    /// The run information shown in the run information view and the report, built by InfoHelper.
    /// </summary>
    public class InfoDataModel
    {
        public SystemDataModel SystemData { get; set; } = new SystemDataModel();
        public BatchSampleDataModel BatchSampleData { get; set; } = new BatchSampleDataModel();
        public CalibrationDataModel CalibrationData { get; set; } = new CalibrationDataModel();
        public AssayLotDataModel AssayLotData { get; set; } = new AssayLotDataModel();
        public NotesDataModel NotesData { get; set; } = new NotesDataModel();
        public WarningsAndErrorsDataModel WarningsAndErrorsData { get; set; } = new WarningsAndErrorsDataModel();
        public bool RunHasMultiplePlates { get; set; }
    }

    /// <summary>
    /// System and file information of the export.
    /// </summary>
    public class SystemDataModel
    {
        public string Program { get; set; }
        public string Build { get; set; }
        public string InstrumentType { get; set; }
        public string InstrumentSN { get; set; }
        public string Operator { get; set; }
        public string ComputerName { get; set; }
        public string CountryCode { get; set; }
        public string CsvFileName { get; set; }
        public string CsvFileCreateDate { get; set; }
        public bool CsvFileWasModifiedOutsideProgram { get; set; }
        public string CsvFileIntegrityMessage { get; set; }
    }

    /// <summary>
    /// Batch, protocol and sample settings of the run, all values kept as text from the export.
    /// </summary>
    public class BatchSampleDataModel
    {
        public string BatchName { get; set; }
        public string BatchVersion { get; set; }
        public string BatchStartTime { get; set; }
        public string BatchStopTime { get; set; }
        public string BatchDescription { get; set; }
        public string ProtocolName { get; set; }
        public string ProtocolVersion { get; set; }
        public string ProtocolDescription { get; set; }
        public string ProtocolDevelopingCompany { get; set; }
        public string ProtocolPlateName { get; set; }
        public string ProtocolPlateType { get; set; }
        public string ProtocolPlateCount { get; set; }
        public string ProtocolMicrosphereMap { get; set; }
        public string ProtocolMicrosphereType { get; set; }
        public string ProtocolMicrosphereCount { get; set; }
        public string ProtocolReporterGain { get; set; }
        public string ProtocolHeaterTemp { get; set; }
        public string NormalizationBeadId { get; set; }
        public string DDGate { get; set; }
        public string SampleTimeout { get; set; }
        public string SampleVolume { get; set; }
        public string SampleWash { get; set; }
        public string SamplesCount { get; set; }
        public string MinEvents { get; set; }
    }

    /// <summary>
    /// The user's notes on the run.
    /// </summary>
    public class NotesDataModel
    {
        public string Notes { get; set; }
    }

    /// <summary>
    /// Assay kits and reagent lots of the run.
    /// </summary>
    public class AssayLotDataModel
    {
        public List<KitInfo> Kits { get; set; } = new List<KitInfo>();
        public List<LotInfo> Lots { get; set; } = new List<LotInfo>();
        public bool HasKits { get; set; }
        public bool HasLots { get; set; }
    }

    /// <summary>
    /// The warnings and errors the instrument reported per well.
    /// </summary>
    public class WarningsAndErrorsDataModel
    {
        public List<WarningOrError> WarningsAndErrors { get; set; } = new List<WarningOrError>();
        public bool HasWarningsAndErrors { get; set; }
    }
}
