using System.Collections.Generic;

namespace Obnodex.Core.LuminexCsv.Models
{
    /// <summary>
    /// The Plate Model used for each
    /// </summary>
    public class PlateModel
    {
        /// <summary>
        /// "-1" marks a plate that has no id assigned.
        /// </summary>
        public string PlateId { get; set; } = "-1";
        public IEnumerable<LocationModel> Locations { get; set; }
    }
}
