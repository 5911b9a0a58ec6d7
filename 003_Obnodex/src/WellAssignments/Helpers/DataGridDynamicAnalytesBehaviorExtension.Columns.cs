using System.ComponentModel;
using System.Windows.Controls;

namespace Obnodex.WellAssignments.Helpers
{
    public partial class DataGridDynamicAnalytesBehaviorExtension
    {
        /// <summary>
        /// The editable grid shows the dilution factor and one column per analyte (the run-time
        /// properties "_" plus bead region, headed with the analyte name); every other property of
        /// the well group gets no column.
        /// </summary>
        private static void DataGrid_AutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
        {
            if (e.PropertyName == "DilutionFactor")
            {
                e.Column.Header = "Dilution Factor";
            }
            else if (e.PropertyName.StartsWith("_"))
            {
                e.Column.Header = (e.PropertyDescriptor as PropertyDescriptor)?.DisplayName ?? string.Empty;
            }
            else
            {
                e.Cancel = true;
            }
        }
    }
}
