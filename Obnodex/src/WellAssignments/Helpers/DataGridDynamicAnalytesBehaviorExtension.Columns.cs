using System.ComponentModel;
using System.Windows.Controls;

namespace Obnodex.WellAssignments.Helpers
{
    public partial class DataGridDynamicAnalytesBehaviorExtension
    {
        /// <summary>
        /// The well group lists only its run-time properties ("_" plus bead region), so each
        /// generated column is an analyte column, headed with the analyte name. The dilution factor
        /// column is declared in the view, ahead of them.
        /// </summary>
        private static void DataGrid_AutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
        {
            e.Column.Header = (e.PropertyDescriptor as PropertyDescriptor)?.DisplayName ?? string.Empty;
        }
    }
}
