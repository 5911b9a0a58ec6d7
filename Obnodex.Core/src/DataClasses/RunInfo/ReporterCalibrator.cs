/*
 * Holds one calibrator record, with every field as a plain string: lot, expiry, calibration time,
 * two RP1 volt and value pairs, result and machine serial.
 */
namespace Obnodex.Core.DataClasses.RunInfo
{
    public class ReporterCalibrator
    {
        public string Lot { get; set; }
        public string ExpirationDate { get; set; }
        public string CalibrationTime { get; set; }
        public string RP1_1_Volts { get; set; }
        public string RP1_1_Val { get; set; }
        public string RP1_2_Volts { get; set; }
        public string RP1_2_Val { get; set; }
        public string Result { get; set; }
        public string MachineSerialNo { get; set; }
    }
}
