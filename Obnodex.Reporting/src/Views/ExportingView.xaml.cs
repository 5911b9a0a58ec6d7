using Obnodex.Reporting.ViewModels;
using System.ComponentModel;
using System.Windows;

namespace Obnodex.Reporting.Views
{
    /// <summary>
    /// Interaction logic for ExportingView.xaml
    /// </summary>
    public partial class ExportingView : Window
    {
        public ExportingView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Closing the window cancels any running export. A DataContext of another type leaves the
        /// export running.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (this.DataContext is ExportingViewModel viewModel)
            {
                viewModel.CancelExport(null);
                
                //Following line prevents a DisposedException when calling ActiveWindow in MainViewModel
                Owner = null;
            }

        }
    }
}
