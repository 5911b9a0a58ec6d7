/*
 * Holds one assay kit or one reagent lot as plain text fields; InfoHelper fills lists of these
 * from column-keyed tables, one object per row index.
 */
namespace Obnodex.Core.DataClasses.RunInfo
{
    public class KitInfo
    {
        public string KitName { get; set;}
        public string LotNumber { get; set;}
        public string ExpirationDate { get; set;}
        public string Manufacturer { get; set;}
    }


    public class LotInfo
    {
        public string Reagent { get; set;}
        public string LotName { get; set;}
        public string LotNumber { get; set;}
        public string ExpirationDate { get; set;}
        public string Manufacturer { get; set;}
    }
}
