/*
 * Fills one worksheet with a report for a single analyte and assay set. Create builds a
 * label/value block describing the fitted curve in columns A and B, a table of points from row 24
 * down, and a chart image anchored at D1. The curve record is found by comparing its string
 * AssaySet with assaySet.ToString(), while points are matched on the integer directly. The chart
 * comes from a WPF CurveView, so CreateCurvePlot routes the rendering onto the dispatcher's thread
 * when it is called from another thread.
 */
using Jaldevan.Core.Curve;
using System;
using System.Linq;
using System.Threading.Tasks;
using DevExpress.Spreadsheet;
using Obnodex.Core.DataClasses;
using Obnodex.Curve.ViewModels;
using System.Collections.ObjectModel;
using Obnodex.Curve.Views;
using Obnodex.Curve.Models;
using Jaldevan.Core.Wpf;
using System.Windows;
using System.Windows.Threading;

namespace Obnodex.Reporting
{
    /// <summary>
    /// Exports analyte data to Excel worksheets
    /// </summary>
    public static class AnalyteWorksheet
    {
        /// <summary>
        /// Create an Analyte worksheet
        /// </summary>
        /// <param name="ws">Worksheet to use</param>
        /// <param name="analyte">Analyte source</param>
        /// <param name="dispatcher">Dispatcher for UI thread</param>
        /// <param name="assaySet">Assay set to export</param>
        public static void Create(Worksheet ws, AnalyteModel analyte, Dispatcher dispatcher, int assaySet)
        {
            // details text
            CreateCurveInfo(ws, analyte, assaySet);

            // details table
            CreateDetailsTable(ws, analyte, assaySet);

            // AutoFit A&B columns
            ws.Columns[0].AutoFitColumns();
            // Columns A and B are fitted after both the info block and the table are written, so
            // the widths take account of the table's first two columns too.
            ws.Columns[1].AutoFitColumns();

            // create curve plot
            CreateCurvePlot(ws, analyte, dispatcher, assaySet);
        }

        /// <summary>
        /// Create curve details text (CurveFit, Weighting etc)
        /// </summary>
        /// <param name="ws">Worksheet</param>
        /// <param name="analyte">Analyte source</param>
        /// <param name="assaySet">Assay set Currently being exported</param>
        private static void CreateCurveInfo(Worksheet ws, AnalyteModel analyte, int assaySet)
        {
            // ci is the column index and ri the row index; the post-increments put the 15 labels
            // on rows 0 to 14.
            int ci = 0;
            int ri = 0;

            // curve field names
            ws.Columns[ci][ri++].Value = "Assay Set";
            ws.Columns[ci][ri++].Value = "Analyte";
            ws.Columns[ci][ri++].Value = "Fit";
            ws.Columns[ci][ri++].Value = "Weighting";
            ws.Columns[ci][ri++].Value = "Conc. CV Limit";
            ws.Columns[ci][ri++].Value = "Recovery Range";
            ws.Columns[ci][ri++].Value = "LLOQ";
            ws.Columns[ci][ri++].Value = "ULOQ";
            ws.Columns[ci][ri++].Value = "R²";
            ws.Columns[ci][ri++].Value = "A";
            ws.Columns[ci][ri++].Value = "B";
            ws.Columns[ci][ri++].Value = "C";
            ws.Columns[ci][ri++].Value = "D";
            ws.Columns[ci][ri++].Value = "G";
            ws.Columns[ci][ri++].Value = "Units";

            // style fields
            CellRange r = ws.Range.FromLTRB(0, 0, 0, 14);
            // The range A1:A15 covers exactly the 15 label cells written above.
            r.Font.Bold = true;
            r.FillColor = System.Drawing.Color.WhiteSmoke;
            r.Borders.SetAllBorders(System.Drawing.Color.White, BorderLineStyle.Thick);
            r.Alignment.Indent = 1;
            r.Alignment.Horizontal = SpreadsheetHorizontalAlignment.Left;
            r.AutoFitColumns();

            // curve data
            CurveModel cm = analyte.CurveData.Find(a => a.AssaySet == assaySet.ToString());
            // Without a curve for this assay set, the labels stay but column B is left empty.
            if (cm == null) return;

            // Values go in column B, starting on row 0. Each later value uses ++ri, so it lands
            // one row below the previous value, level with its label.
            ci = 1;
            ri = 0;

            // The assay set is written as a number and shown with no decimals.
            ws.Columns[ci][ri].Value = assaySet;
            ws.Columns[ci][ri].Alignment.Horizontal = SpreadsheetHorizontalAlignment.Center;
            ws.Columns[ci][ri].NumberFormat = "0";

            ws.Columns[ci][++ri].Value = analyte.AnalyteName;
            ws.Columns[ci][ri].Alignment.Horizontal = SpreadsheetHorizontalAlignment.Right;

            ws.Columns[ci][++ri].Value = cm.CurveFit.GetDescription();
            ws.Columns[ci][ri].Alignment.Horizontal = SpreadsheetHorizontalAlignment.Right;

            ws.Columns[ci][++ri].Value = cm.CurveWeighting.GetDescription();
            ws.Columns[ci][ri].Alignment.Horizontal = SpreadsheetHorizontalAlignment.Right;

            ws.Columns[ci][++ri].Value = cm.ConcentrationCvLimit.GetDescription();
            ws.Columns[ci][ri].Alignment.Horizontal = SpreadsheetHorizontalAlignment.Right;

            ws.Columns[ci][++ri].Value = cm.RecoveryRange.GetDescription();
            ws.Columns[ci][ri].Alignment.Horizontal = SpreadsheetHorizontalAlignment.Right;

            ws.Columns[ci][++ri].Value = cm.LLOQ;
            ws.Columns[ci][ri].NumberFormat = "0.00";

            ws.Columns[ci][++ri].Value = cm.ULOQ;
            ws.Columns[ci][ri].NumberFormat = "0.00";

            ws.Columns[ci][++ri].Value = cm.RSquared;
            ws.Columns[ci][ri].NumberFormat = "0.000000";

            // When Coefficients is null, the null-conditional gives null and the cell is left
            // empty. Indexes 0 to 3 go in the rows labelled A to D.
            ws.Columns[ci][++ri].Value = cm.Coefficients?[0];
            ws.Columns[ci][ri].NumberFormat = "0.000";

            ws.Columns[ci][++ri].Value = cm.Coefficients?[1];
            ws.Columns[ci][ri].NumberFormat = "0.000";

            ws.Columns[ci][++ri].Value = cm.Coefficients?[2];
            ws.Columns[ci][ri].NumberFormat = "0.000";

            ws.Columns[ci][++ri].Value = cm.Coefficients?[3];
            ws.Columns[ci][ri].NumberFormat = "0.000";

            // G is a fifth coefficient and is written only when the array holds more than four
            // values. Both branches advance ri, so Units still lands on row 14, next to its label.
            if (cm.Coefficients != null && cm.Coefficients.Length > 4)
            {
                ws.Columns[ci][++ri].Value = cm.Coefficients?[4];
                ws.Columns[ci][ri].NumberFormat = "0.000";
            }
            else
            {
                ws.Columns[ci][++ri].Value = null;
                ws.Columns[ci][ri].NumberFormat = "0.000";
            }

            // Units uses the last row, index 14.
            ws.Columns[ci][++ri].Value = cm.Units;
            ws.Columns[ci][ri].Alignment.Horizontal = SpreadsheetHorizontalAlignment.Right;

            // Column B is fitted to the value cells on rows 0 through 13.
            ws.Range.FromLTRB(1, 0, 1, 13).AutoFitColumns();
        }

        /// <summary>
        /// Get plot for selected curve/assay set (requires UI dispatcher for curve layout)
        /// </summary>
        /// <param name="analyte">Analyte data source</param>
        /// <param name="assaySet">Assay set to generate the image for</param>
        /// <returns>Plot image as a SpreadsheetImageSource</returns>
        private static SpreadsheetImageSource GetCurvePlot(AnalyteModel analyte, int assaySet)
        {

            // This method builds WPF objects, so it has to run on the UI thread. CreateCurvePlot
            // takes care of that.
            CurveViewModel cvm = new CurveViewModel();

            CurveView cv = new CurveView()
            {
                Height = 540,
                Width = 900,
                DataContext = cvm
            };
            // Runs a WPF arrange pass on the view, which is never hosted in a window.
            cv.Arrange(new Rect(0, 0, 1, 1));

            // Uses the same string lookup as the info block. Curve is null when no curve matches.
            cvm.Curve = analyte.CurveData.Find(a => a.AssaySet == assaySet.ToString());

            ObservableCollection<AnalytePoint> pointsForSelectedAssaySet = new ObservableCollection<AnalytePoint>();

            // Only points whose integer AssaySet equals assaySet are copied into the plot
            // collection.
            analyte.Points.ForEach(ap => { if (ap.AssaySet == assaySet) pointsForSelectedAssaySet.Add(ap); });

            cvm.Points = pointsForSelectedAssaySet;

            // Every series is switched on, and both axes are set to logarithmic.
            cvm.GraphTitle = analyte.AnalyteName;
            cvm.GraphSubTitle = $"Assay Set: {assaySet}";
            cvm.ShowUnknowns = true;
            cvm.ShowExpectedControls = true;
            cvm.ShowExpectedStandards = true;
            cvm.ShowObservedControls = true;
            cvm.ShowObservedStandards = true;
            cvm.LogarithmicXAxis = true;
            cvm.LogarithmicYAxis = true;

            // The rendered chart is wrapped as an image source that the spreadsheet can insert.
            return SpreadsheetImageSource.FromImage(cv.CopyChartImageToImage());
        }

        /// <summary>
        /// Create and insert curve plot image
        /// </summary>
        /// <param name="ws">Worksheet</param>
        /// <param name="analyte">Analyte data source</param>
        /// <param name="dispatcher">Dispatcher for calling UI thread (creating the plot when executed in a background thread)</param>
        /// <param name="assaySet">Assay set to export</param>
        static void CreateCurvePlot(Worksheet ws, AnalyteModel analyte, Dispatcher dispatcher, int assaySet)
        {
            // sis is assigned inside the dispatcher lambda and is read once Invoke returns.
            SpreadsheetImageSource sis = null;

            // With a null dispatcher, or when the caller is already on the dispatcher's thread,
            // the plot is built directly.
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                sis = GetCurvePlot(analyte, assaySet);
            }
            else
            {
                try
                {
                    // Invoke is synchronous: it blocks until GetCurvePlot has finished on the UI
                    // thread, so sis is set before the picture is added.
                    dispatcher.Invoke(() =>
                    {
                        sis = GetCurvePlot(analyte, assaySet); ;
                    });
                }
                catch (TaskCanceledException)
                {
                    // A TaskCanceledException from Invoke is replaced by a new
                    // OperationCanceledException. The original exception is not attached as the
                    // inner exception.
                    throw new OperationCanceledException();
                }
            }
            // Column index 3, row 0 is cell D1, to the right of the two-column info block.
            Cell ac = ws.Columns[3][0];
            Picture ip = ws.Pictures.AddPicture(sis, ac);
            // 525 by 315 keeps the view's 900 by 540 aspect ratio, since both work out to 5:3.
            ip.Height = 315;
            ip.Width = 525;
            // A free-floating picture does not move or resize when the cells under it change.
            ip.Placement = Placement.FreeFloating;
        }

        /// <summary>
        /// Create worksheet tabular details
        /// </summary>
        /// <param name="ws">Worksheet</param>
        /// <param name="analyte">Analyte data source</param>
        /// <param name="assaySet">Assay set to export</param>
        static void CreateDetailsTable(Worksheet ws, AnalyteModel analyte, int assaySet)
        {
            // header & style
            int ci = 0;
            // The header sits on row index 23, which is row 24. Rows 0 to 14 hold the info block
            // and the rows after that stay empty.
            int ri = 23;

            // The pre-increments place 18 headers in columns 0 to 17 (A to R). CreateDetailsRow
            // must write its values in the same order.
            ws.Columns[ci][ri].Value = "Assay Set";
            ws.Columns[++ci][ri].Value = "Sample";
            ws.Columns[++ci][ri].Value = "Use";
            ws.Columns[++ci][ri].Value = "Plate";
            ws.Columns[++ci][ri].Value = "Well(s)";
            ws.Columns[++ci][ri].Value = "MFI";
            ws.Columns[++ci][ri].Value = "MFI CV%";
            ws.Columns[++ci][ri].Value = "Net MFI";
            ws.Columns[++ci][ri].Value = "Conc.";
            ws.Columns[++ci][ri].Value = "Out of Range";
            ws.Columns[++ci][ri].Value = "Conc. CV%";
            ws.Columns[++ci][ri].Value = "Exp Conc.";
            ws.Columns[++ci][ri].Value = "% Recovery";
            ws.Columns[++ci][ri].Value = "DF";
            ws.Columns[++ci][ri].Value = "n";
            ws.Columns[++ci][ri].Value = "Included";
            ws.Columns[++ci][ri].Value = "Is Aggregate";
            ws.Columns[++ci][ri].Value = "Bead Count (min)";

            // Styles A24:R24, the header row only.
            CellRange r = ws.Range.FromLTRB(0, 23, 17, 23);
            r.Font.Bold = true;
            r.FillColor = System.Drawing.Color.WhiteSmoke;
            r.Borders.SetAllBorders(System.Drawing.Color.White, BorderLineStyle.Thin);

            // curve data
            CurveModel cm = analyte.CurveData.Find(a => a.AssaySet == assaySet.ToString());

            // data rows
            var prc = new AggregateCollection(new FullyObservableCollection<AnalytePoint>(analyte.Points.Where(ap => ap.AssaySet == assaySet)));
            // Each point taken from the collection gets its own row, and that point's replicates
            // follow directly beneath it.
            foreach (AnalytePoint ap in prc)
            {
                if (ap.AssaySet == assaySet)
                {
                    // ri is advanced before each write, so the first data row is index 24, just
                    // under the header.
                    ri++;
                    CreateDetailsRow(ws, ap, ri, true, cm);

                    // Replicates are written with isAggregate false, which indents them and sets
                    // the "Is Aggregate" column to false. Only replicates from the same assay set
                    // are written.
                    foreach (AnalytePoint r1 in ap.Replicates.Where(r => r.AssaySet == assaySet))
                    {
                        ri++;
                        CreateDetailsRow(ws, r1, ri, false, cm);
                    }
                }
            }
            // When there are no points, ri stays at 23 and only the header row is fitted.
            ws.Range.FromLTRB(0, 23, 17, ri).AutoFitColumns();
        }

        /// <summary>
        /// Create a details table data row
        /// </summary>
        /// <param name="ws">Worksheet</param>
        /// <param name="point">AnalytePoint data source</param>
        /// <param name="ri">Row index in the selected worksheet</param>
        /// <param name="isAggregate">Is this a Primary point (aggregation source)</param>
        /// <param name="cm">CurveModel for analyte</param>
        static void CreateDetailsRow(Worksheet ws, AnalytePoint point, int ri, bool isAggregate, CurveModel cm)
        {
            // The values are written to columns 0 to 17 in the same order as the headers built in
            // CreateDetailsTable.
            int ci = 0;

            ws.Columns[ci][ri].Value = point.AssaySet;

            ws.Columns[++ci][ri].Value = point.SampleName;
            // Replicate rows have their sample name indented so they read as children of the row
            // above.
            if (!isAggregate) ws.Columns[ci][ri].Alignment.Indent = 2;

            ws.Columns[++ci][ri].Value = point.SampleUse.ToString();

            ws.Columns[++ci][ri].Value = point.PlateId;

            ws.Columns[++ci][ri].Value = point.WellName;

            ws.Columns[++ci][ri].Value = point.Mfi;
            ws.Columns[ci][ri].NumberFormat = "0.0";

            ws.Columns[++ci][ri].Value = point.MfiCvPercent;
            ws.Columns[ci][ri].NumberFormat = "0.00";

            ws.Columns[++ci][ri].Value = point.NetMfi;
            ws.Columns[ci][ri].NumberFormat = "0.0";

            ws.Columns[++ci][ri].Value = point.Concentration;
            ws.Columns[ci][ri].NumberFormat = "0.00";
            // A non-empty ConcentrationStatus colours both the concentration cell and the status
            // cell in the flag colour used across the table.
            if (!string.IsNullOrEmpty(point.ConcentrationStatus))
            {
                ws.Columns[ci][ri].Font.Color = System.Drawing.Color.FromArgb(0xFF, 0xAA, 0x66, 0x36);
            }

            ws.Columns[++ci][ri].Value = point.ConcentrationStatus;
            if (!string.IsNullOrEmpty(point.ConcentrationStatus))
            {
                ws.Columns[ci][ri].Font.Color = System.Drawing.Color.FromArgb(0xFF, 0xAA, 0x66, 0x36);
            }

            // With a null curve, the limit is 0, which turns the check off. Example: a limit of 20
            // and a CV of 25.3 gives a flagged cell, while a CV of 18 does not.
            int cvcli = (int)(cm?.ConcentrationCvLimit ?? 0);
            ws.Columns[++ci][ri].Value = point.ConcentrationCvPercent;
            ws.Columns[ci][ri].NumberFormat = "0.00";
            if (cvcli != 0 && point.ConcentrationCvPercent > cvcli)
            {
                ws.Columns[ci][ri].Font.Color = System.Drawing.Color.FromArgb(0xFF, 0xAA, 0x66, 0x36);
            }

            ws.Columns[++ci][ri].Value = point.ExpectedConcentration;
            ws.Columns[ci][ri].NumberFormat = "0.00";

            // The recovery range is a plus-or-minus band around 100. Example: rr = 20 flags values
            // outside 80 to 120, so 125 is coloured and 95 is not. A range of 0 or a null curve
            // skips the check.
            int rr = (int)(cm?.RecoveryRange ?? 0);
            ws.Columns[++ci][ri].Value = point.RecoveryPercent;
            ws.Columns[ci][ri].NumberFormat = "0.00";
            if (rr != 0 && (point.RecoveryPercent < (100 - rr) || point.RecoveryPercent > (100 + rr)))
            {
                ws.Columns[ci][ri].Font.Color = System.Drawing.Color.FromArgb(0xFF, 0xAA, 0x66, 0x36);
            }

            ws.Columns[++ci][ri].Value = point.DilutionFactor;
            ws.Columns[ci][ri].NumberFormat = "0.00";

            ws.Columns[++ci][ri].Value = point.IncludedCount;

            ws.Columns[++ci][ri].Value = point.Included;

            // Records whether the row is the parent point (true) or one of its replicates (false).
            ws.Columns[++ci][ri].Value = isAggregate;

            ws.Columns[++ci][ri].Value = point.BeadCount;
        }
    }
}
