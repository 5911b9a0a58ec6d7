namespace Obnodex.WellAssignments.Models
{
    /// <summary>
    /// One analyte column of the well assignments grid: its header, bead region, position and
    /// whether it is shown.
    /// </summary>
    public class AnalyteDetailModel
    {
        public string Name { get; set; }

        public int BeadID { get; set; }

        public int DisplayIndex { get; set; }

        public bool IsVisible { get; set; }

        /// <summary>
        /// The grid column key of the analyte, "_" and the bead region, as in "_12".
        /// </summary>
        public override string ToString()
        {
            return $"_{BeadID}";
        }
    }
}
