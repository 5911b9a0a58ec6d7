/*
 * Runs an xlsx export and mirrors its progress into a bindable percentage, with a command that
 * cancels the run. ExportReportAsync creates a new cancellation source and a
 * Progress<ProgressReportModel>, and hands both to the report writer. The progress handler copies
 * each reported percentage into PercentageComplete. CancelExport, called through the command or
 * directly, cancels the source stored by the latest export. Progress<T> raises ProgressChanged on
 * the synchronization context captured at its construction, so starting the export on the UI
 * thread keeps updates there.
 */
using Obnodex.Core.DataClasses;
using Obnodex.Reporting.Models;
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Obnodex.Reporting.ViewModels
{
    public class ExportingViewModel : INotifyPropertyChanged
    {
        private CancellationTokenSource _cts;
        private Task _task;
        private int _percentageComplete;
        private ICommand _cancelExportCommand;

        public ExportingViewModel()
        {
            _cancelExportCommand = new Jaldevan.Core.RelayCommand(CancelExport);
        }

        public int PercentageComplete
        {
            get { return _percentageComplete; }
            set
            {
                if (PercentageComplete != value)
                {
                    _percentageComplete = value;
                    OnPropertyChanged(nameof(PercentageComplete));
                }
            }
        }

        public ICommand CancelExportCommand => _cancelExportCommand;

        public event PropertyChangedEventHandler PropertyChanged;

        public async Task ExportReportAsync(RunData runData, string exportFilePath)
        {
            // Reset so a repeated export starts from 0 instead of the previous run's value.
            PercentageComplete = 0;

            var progress = new Progress<ProgressReportModel>();

            try
            {
                progress.ProgressChanged += P_ProgressChanged;
                _cts = new CancellationTokenSource();
                await XlsxReport.CreateReportAsync(exportFilePath, runData, _cts, progress);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is absorbed here and clears the bar, while any other exception
                // reaches the caller.
                PercentageComplete = 0;
            }
            finally
            {
                // Detaches the handler whether the export finished, was cancelled or threw.
                progress.ProgressChanged -= P_ProgressChanged;
            }
        }

        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        private void P_ProgressChanged(object sender, ProgressReportModel e)
        {
            PercentageComplete = e.PercentageComplete;
        }

        public void CancelExport(object parameter)
        {
            // This is null until the first export starts, so cancelling earlier does nothing.
            if (_cts != null)
                _cts.Cancel();
        }
    }
}
