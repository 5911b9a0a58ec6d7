namespace Obnodex.Core.LuminexCsv.Models
{
    /// <summary>
    /// Audit log log
    /// </summary>
    public class AuditLogModel
    {
        public string UserId { get; set; }

        public string Date { get; set; }

        public string Message { get; set; }
    }
}
