using System.Collections.Generic;
using Newtonsoft.Json;
using Obnodex.WellAssignments.ViewModels;

namespace Obnodex.WellAssignments.Models
{
    /// <summary>
    /// An undo or redo state of the well assignments: copies of wells and groups, taken through a
    /// JSON round trip so later edits do not reach them, and the divisor and assay-set selection
    /// of the moment.
    /// </summary>
    public class WellAssignmentsHistoryModel
    {
        public WellAssignmentsHistoryModel(List<WellViewModel> wells, List<WellGroupViewModel> wellGroup)
        {
            Wells = JsonConvert.DeserializeObject<List<WellViewModel>>(JsonConvert.SerializeObject(wells));
            WellGroups = JsonConvert.DeserializeObject<List<WellGroupViewModel>>(JsonConvert.SerializeObject(wellGroup));
        }

        public List<WellViewModel> Wells { get; }

        public List<WellGroupViewModel> WellGroups { get; }

        public double? StandardsDivisor { get; set; }

        public bool StandardsDivisorDirectionIsChecked { get; set; }

        public int MaxAssaySet { get; set; }

        public string SelectedAssaySet { get; set; }

        public string SelectedAssaySetForGrid { get; set; }

        /// <summary>The change that made the state, such as "PasteWellAssignment".</summary>
        public string ChangePropertyName { get; set; }
    }
}
