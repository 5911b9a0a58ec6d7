/*
 * Pairs a status with a message; ToString gives "Warn: x" for Status "Warn" and Message "x".
 */
namespace Obnodex.Core.LuminexCsv.Models
{
    public class ErrorModel
    {
        public string Status { get; set; }
        public string Message { get; set; }

        public override string ToString()
        {
            return $"{Status}: {Message}";
        }
    }
}
