/*
 * Fills a worksheet with one row per curve of the chosen assay set: a header row, each curve's fit
 * settings, limits, R², up to five coefficients, units and an embedded chart picture. The picture
 * comes from GetCurvePlot, which builds a WPF curve view off-screen, gives it a new view model
 * holding that analyte's curve and matching points, and copies the chart out as an image. Because
 * that view must be built on the dispatcher's thread, Create routes the call through the given
 * dispatcher when it is not already on it. After each row it ticks progress and checks for
 * cancellation, then autofits the filled columns.
 */
using Jaldevan.Core.Wpf;
using DevExpress.Mvvm.Native;
using DevExpress.Spreadsheet;
using Obnodex.Core.DataClasses;
using Obnodex.Curve.ViewModels;
using Obnodex.Reporting.Models;
using System;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace Obnodex.Reporting
{
    public static class CurvesWorksheet
    {
        /// <summary>
        /// Renders one analyte's curve for an assay set as a spreadsheet image at the view's 600 by
        /// 360 size, with only expected standards plotted on log-log axes.
        /// </summary>
        private static SpreadsheetImageSource GetCurvePlot(AnalyteModel analyte, int assaySetNumber)
        {
            CurveViewModel cvm = new CurveViewModel();

            Obnodex.Curve.Views.CurveView view = new Obnodex.Curve.Views.CurveView()
            {
                Height = 360,
                Width = 600,
                DataContext = cvm
            };

            view.Arrange(new Rect(0, 0, 1, 1));

            // The curve is matched by comparing text with the number's string form, so 2 matches
            // "2" but a differently written value such as "02" does not.
            cvm.Curve = analyte.CurveData.Find(a => a.AssaySet == assaySetNumber.ToString());

            var pointsForSelectedAssaySet = new ObservableCollection<AnalytePoint>();

            // Points are matched numerically instead, and only those of the requested set go into
            // the new collection.
            analyte.Points.ForEach(ap =>
            {
                if (ap.AssaySet == assaySetNumber)
                {
                    pointsForSelectedAssaySet.Add(ap);
                }
            });

            cvm.Points = pointsForSelectedAssaySet;
            cvm.GraphTitle = analyte.AnalyteName;
            cvm.GraphSubTitle = $"Assay Set: {assaySetNumber}";
            cvm.ShowUnknowns = false;
            cvm.ShowExpectedControls = false;
            cvm.ShowObservedControls = false;
            cvm.ShowExpectedStandards = true;
            cvm.ShowObservedStandards = false;
            cvm.LogarithmicXAxis = true;
            cvm.LogarithmicYAxis = true;

            // The image is copied only after every view-model property is set, so it shows the
            // final data and display options.
            var resultImage = SpreadsheetImageSource.FromImage(view.CopyChartImageToImage());

            return resultImage;
        }

        /// <summary>
        /// Dispatcher, cts, progress and report may each be null; assaySetNumber picks which curves
        /// are written, and each matching curve adds one row.
        /// </summary>
        public static void Create(Worksheet ws, RunData runData, Dispatcher dispatcher, CancellationTokenSource cts, IProgress<ProgressReportModel> progress = null, ProgressReportModel report = null, int assaySetNumber = 1)
        {
            ws.Cells["A1"].Value = "Assay Set";
            ws.Cells["B1"].Value = "Analyte";
            ws.Cells["C1"].Value = "Fit";
            ws.Cells["D1"].Value = "Weighting";
            ws.Cells["E1"].Value = "Conc. CV Limit";
            ws.Cells["F1"].Value = "Recovery Range";
            ws.Cells["G1"].Value = "LLOQ";
            ws.Cells["H1"].Value = "ULOQ";
            ws.Cells["I1"].Value = "R²";
            ws.Cells["J1"].Value = "A";
            ws.Cells["K1"].Value = "B";
            ws.Cells["L1"].Value = "C";
            ws.Cells["M1"].Value = "D";
            ws.Cells["N1"].Value = "G";
            ws.Cells["O1"].Value = "Units";
            ws.Cells["P1"].Value = "Curve Plot";
            ws.Cells["P1"].Alignment.Horizontal = SpreadsheetHorizontalAlignment.Center;

            // The styled range is A1:O1, so the "Curve Plot" header in P1 receives only its centre
            // alignment.
            CellRange headerRange = ws.Range.FromLTRB(0, 0, 14, 0);
            headerRange.Font.Bold = true;
            headerRange.FillColor = System.Drawing.Color.WhiteSmoke;
            headerRange.Borders.SetAllBorders(System.Drawing.Color.White, BorderLineStyle.Thin);

            // Indexes are zero-based, so row 1 is the second sheet row, just under the headers.
            int row = 1;

            foreach (var analyte in runData.Analytes)
            {
                foreach (var cm in analyte.CurveData)
                {
                    // Only print the selected assay set.
                    if ((int)Convert.ToInt64(cm.AssaySet) != assaySetNumber)
                    {
                        continue;
                    }

                    // Writing assaySetNumber is equivalent to writing the curve's own set, since
                    // the check above let only equal values through; a null AssaySet converts to 0
                    // and non-numeric text throws.
                    ws.Columns[0][row].Value = assaySetNumber;
                    ws.Columns[0][row].NumberFormat = "0";
                    ws.Columns[1][row].Value = analyte.AnalyteName;
                    ws.Columns[2][row].Value = EnumDescriptionConverter.GetDescription(cm.CurveFit);
                    ws.Columns[3][row].Value = EnumDescriptionConverter.GetDescription(cm.CurveWeighting);
                    ws.Columns[4][row].Value = EnumDescriptionConverter.GetDescription(cm.ConcentrationCvLimit);
                    ws.Columns[5][row].Value = EnumDescriptionConverter.GetDescription(cm.RecoveryRange);
                    ws.Columns[6][row].Value = cm.LLOQ;
                    ws.Columns[6][row].NumberFormat = "0.00";
                    ws.Columns[7][row].Value = cm.ULOQ;
                    ws.Columns[7][row].NumberFormat = "0.00";
                    ws.Columns[8][row].Value = cm.RSquared;
                    ws.Columns[8][row].NumberFormat = "0.000000";
                    // With null Coefficients the null-conditional leaves A to D blank; a non-null
                    // array must hold at least four entries.
                    ws.Columns[9][row].Value = cm.Coefficients?[0];
                    ws.Columns[9][row].NumberFormat = "0.000";
                    ws.Columns[10][row].Value = cm.Coefficients?[1];
                    ws.Columns[10][row].NumberFormat = "0.000";
                    ws.Columns[11][row].Value = cm.Coefficients?[2];
                    ws.Columns[11][row].NumberFormat = "0.000";
                    ws.Columns[12][row].Value = cm.Coefficients?[3];
                    ws.Columns[12][row].NumberFormat = "0.000";

                    // G is written only for arrays longer than four; otherwise the cell is cleared
                    // but given the same format so the column stays uniform.
                    if (cm.Coefficients != null && cm.Coefficients.Length > 4)
                    {
                        ws.Columns[13][row].Value = cm.Coefficients?[4];
                        ws.Columns[13][row].NumberFormat = "0.000";
                    }
                    else
                    {
                        ws.Columns[13][row].Value = null;
                        ws.Columns[13][row].NumberFormat = "0.000";
                    }

                    ws.Columns[14][row].Value = cm.Units;

                    SpreadsheetImageSource sis = null;

                    // Avoid the STA/Threading error if this is called from the plugin
                    if (dispatcher == null || dispatcher.CheckAccess())
                    {
                        // With no dispatcher, or when already on its thread, the plot is built
                        // directly.
                        sis = GetCurvePlot(analyte, (int)Convert.ToInt64(cm.AssaySet));
                    }
                    else
                    {
                        try
                        {
                            // Invoke blocks until the plot is built on the dispatcher thread, so
                            // sis is set before it is used below.
                            dispatcher.Invoke(() =>
                            {
                                sis = GetCurvePlot(analyte, (int)Convert.ToInt64(cm.AssaySet));
                            });
                        }
                        catch (TaskCanceledException)
                        {
                            // A cancelled dispatcher operation is raised as a plain
                            // OperationCanceledException, the same type the token check below
                            // throws.
                            throw new OperationCanceledException();
                        }
                    }

                    // The picture is anchored in column P of the current row at half the rendered
                    // size (300 by 180), and the row and column are sized one unit larger so it
                    // fits inside the cell.
                    var rangeToAnchor = ws.Columns[15][row];
                    var curvePlot = ws.Pictures.AddPicture(sis, rangeToAnchor);
                    curvePlot.Height = 180;
                    curvePlot.Width = 300;
                    rangeToAnchor.RowHeight = curvePlot.Height + 1;
                    rangeToAnchor.ColumnWidth = curvePlot.Width + 1;
                    // MoveAndSize makes the picture follow its cell when rows or columns are
                    // resized.
                    curvePlot.Placement = Placement.MoveAndSize;

                    // The row advances before the progress tick, so a cancellation after it leaves
                    // every written row complete.
                    row++;

                    // Skipped when no progress report is supplied.
                    report?.TickOne(progress);

                    // Cancellation is checked once per finished row; with a null cts this is
                    // skipped.
                    cts?.Token.ThrowIfCancellationRequested();
                }
            }

            // Only columns A through N are autofitted, leaving units and the picture column at
            // their widths; with no matching curves the range is just the header row.
            CellRange totalRange = ws.Range.FromLTRB(0, 0, 13, row - 1);
            totalRange.AutoFitColumns();
            totalRange.Alignment.Vertical = SpreadsheetVerticalAlignment.Center;
        }
    }
}
