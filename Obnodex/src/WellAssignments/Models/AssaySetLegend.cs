namespace Obnodex.WellAssignments.Models
{
    /// <summary>
    /// One entry of the plate legend: an assay set number.
    /// </summary>
    public class AssaySetLegend
    {
        public int asNumber { get; set; }
    }
}
