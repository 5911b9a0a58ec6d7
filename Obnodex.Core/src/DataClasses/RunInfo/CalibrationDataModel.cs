/*
 * Stores a run's calibration state as plain data for JSON serialization. Every list starts empty,
 * so a file that lacks one still yields a list. All calibrator rows belong to one hierarchy under
 * Calibrator: the two base-typed lists can hold any subclass, and each suffixed list holds one
 * instrument family's class. The Has flags are ordinary stored values and are not worked out from
 * the lists, so they change only when assigned.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Obnodex.Core.DataClasses.RunInfo
{
    /// <summary>
    /// The most recent calibration and verification results and the calibrator lots of the
    /// instrument, each list also split by instrument family.
    /// </summary>
    public class CalibrationDataModel
    {
        public List<CalibrationResult> CalibrationResults { get; set; } = new List<CalibrationResult>();

        // The mixed lists save each item's type so a reopened run keeps the instrument's fields.
        [JsonProperty(ItemTypeNameHandling = TypeNameHandling.Auto)]
        public List<Calibrator> ClassificationCalibrators { get; set; } = new List<Calibrator>();
        public List<ThreeDClassificationCalibrator> ClassificationCalibrators_ThreeD { get; set; } = new List<ThreeDClassificationCalibrator>();
        public List<IntelliflexClassificationCalibrator> ClassificationCalibrators_IntelliFlex { get; set; } = new List<IntelliflexClassificationCalibrator>();
        public List<LXClassificationCalibrator> ClassificationCalibrators_LX { get; set; } = new List<LXClassificationCalibrator>();

        /// <summary>
        /// With Auto naming, a type name is written only for an entry whose class is not Calibrator
        /// itself; plain Calibrator rows are saved without one.
        /// </summary>
        [JsonProperty(ItemTypeNameHandling = TypeNameHandling.Auto)]
        public List<Calibrator> Calibrators { get; set; } = new List<Calibrator>();
        public List<MagpixCalibrator> Calibrators_Magpix { get; set; } = new List<MagpixCalibrator>();
        public List<ThreeDCalibrator> Calibrators_ThreeD { get; set; } = new List<ThreeDCalibrator>();
        /// <summary>
        /// This list records no type names, so a ThreeDCalibrator added here would be read back as
        /// a plain LXCalibrator without its CL3 fields.
        /// </summary>
        public List<LXCalibrator> Calibrators_LX { get; set; } = new List<LXCalibrator>();

        public List<ReporterCalibrator> ReporterCalibrators { get; set; } = new List<ReporterCalibrator>();

        public bool HasClassificationCalibrators { get; set; }
        public bool HasCalibrators { get; set; }
        public bool HasReporterCalibrators { get; set; }
    }

    /// <summary>
    /// One calibration or verification result, e.g. "Last CAL Calibration" and "Passed".
    /// </summary>
    public class CalibrationResult
    {
        public string Description { get; set; }
        public string Result { get; set; }
    }

    /// <summary>
    /// One calibrator lot row, all values kept as text from the export.
    /// </summary>
    public class Calibrator
    {
        public string Lot { get; set; }
        public string ExpirationDate { get; set; }
        public string CalibrationTime { get; set; }
    }

    /// <summary>
    /// Base of the LX-family rows: ThreeDCalibrator and LXClassificationCalibrator derive from it,
    /// so a ThreeD row carries every field here plus its three CL3 fields.
    /// </summary>
    public class LXCalibrator : Calibrator
    {
        public string DDTemp { get; set; }
        public string CL1Temp { get; set; }
        public string CL2Temp { get; set; }
        public string DDVolts { get; set; }
        public string CL1Volts { get; set; }
        public string CL2Volts { get; set; }
        public string DDRVal { get; set; }
        public string CL1RVal { get; set; }
        public string CL2RVal { get; set; }
        /// <summary>
        /// Result and MachineSerialNo are declared here and again on MagpixCalibrator, not on
        /// Calibrator, so a plain Calibrator row has neither.
        /// </summary>
        public string Result { get; set; }
        public string MachineSerialNo { get; set; }
    }

    /// <summary>
    /// Adds no fields; the separate class only keeps classification rows apart by type, and the
    /// type-named lists preserve that type.
    /// </summary>
    public class LXClassificationCalibrator : LXCalibrator
    {
    }

    /// <summary>
    /// Extends the LX row with a third CL channel and inherits everything else unchanged.
    /// </summary>
    public class ThreeDCalibrator : LXCalibrator
    {
        public string CL3Temp { get; set; }
        public string CL3Volts { get; set; }
        public string CL3RVal { get; set; }
    }

    public class ThreeDClassificationCalibrator : ThreeDCalibrator
    {
    }

    /// <summary>
    /// Derives straight from Calibrator, so it shares only lot, expiration date and calibration
    /// time with the LX family, and it reports currents and factors where LX rows report volts and
    /// RVal values.
    /// </summary>
    public class MagpixCalibrator : Calibrator
    {
        public string CL1Temp { get; set; }
        public string CL2Temp { get; set; }
        public string RP1LongTemp { get; set; }
        public string RP1ShortTemp { get; set; }
        public string CL1Current { get; set; }
        public string CL2Current { get; set; }
        public string RP1LongCurrent { get; set; }
        public string RP1ShortCurrent { get; set; }
        public string CL1Factor { get; set; }
        public string CL2Factor { get; set; }
        public string RP1LongFactor { get; set; }
        public string RP1ShortFactor { get; set; }
        public string Result { get; set; }
        public string MachineSerialNo { get; set; }
    }

    /// <summary>
    /// Also derives straight from Calibrator, with one Calibrated value and one GainFinalVolts
    /// value per channel, and has no Result or MachineSerialNo field.
    /// </summary>
    public class IntelliflexClassificationCalibrator : Calibrator
    {
        public string CL1Calibrated { get; set; }
        public string CL1GainFinalVolts { get; set; }
        public string CL2Calibrated { get; set; }
        public string CL2GainFinalVolts { get; set; }
        public string CL3Calibrated { get; set; }
        public string CL3GainFinalVolts { get; set; }
        public string EDRCalibrated { get; set; }
        public string EDRGainFinalVolts { get; set; }
        public string Lx200RP1HighCalibrated { get; set; }
        public string Lx200RP1HighGainFinalVolts { get; set; }
        public string Lx200RP1LowCalibrated { get; set; }
        public string Lx200RP1LowGainFinalVolts { get; set; }
        public string DDMagCalibrated { get; set; }
        public string DDMagGainFinalVolts { get; set; }
        public string DDMicroCalibrated { get; set; }
        public string DDMicroGainFinalVolts { get; set; }
        public string StandardRP1Calibrated { get; set; }
        public string StandardRP1GainFinalVolts { get; set; }
    }
}
