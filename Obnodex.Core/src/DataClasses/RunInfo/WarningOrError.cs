/*
 * A plain string record that places a message by plate and well, with its status.
 */
namespace Obnodex.Core.DataClasses.RunInfo
{
    public class WarningOrError
    {
        public string Plate { get; set; }
        public string Well { get; set; }
        public string Status { get; set; }
        public string Message { get; set; }
    }
}
