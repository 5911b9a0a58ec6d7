/*
 * Builds a multi-sheet xlsx workbook from a run, either synchronously or on a worker thread. The
 * run is first copied through its byte serialization, recalculated, reordered by pending display
 * index and reduced to its included analytes. The workbook then gets an information sheet, a
 * summary sheet and a curves sheet per assay set, and one sheet per assay set and analyte.
 * Progress ticks go to the optional progress sink, cancellation is checked between sheets, and
 * formulas are calculated before saving.
 */
using Jaldevan.Core.Data;
using DevExpress.Spreadsheet;
using Obnodex.Core.DataClasses;
using Obnodex.Reporting.Models;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace Obnodex.Reporting
{
    public static class XlsxReport
    {
        public static void CreateReport(string filePath, RunData runData)
        {
            CreateReportSync(filePath, runData);
        }

        public static async Task CreateReportAsync(string filePath, RunData runData, CancellationTokenSource cts = null, IProgress<ProgressReportModel> pr = null)
        {
            // The calling thread's dispatcher is captured before Task.Run, because inside the
            // worker CurrentDispatcher would belong to the pool thread; it is then passed on to
            // the sheet builders.
            var dispatcher = Dispatcher.CurrentDispatcher;

            await Task.Run(() => CreateReportSync(filePath, runData, dispatcher, cts, pr));
        }

        private static void CreateReportSync(string filePath, RunData runData, Dispatcher dispatcher = null, CancellationTokenSource cts = null, IProgress<ProgressReportModel> progress = null)
        {
            int totalCnt = 0;

            if (runData != null && runData.Analytes != null)
            {
                // Expected ticks are two per analyte per assay set plus two per assay set, so 4
                // analytes with 2 assay sets give 4·2·2 + 2·2 = 20. The assay set count is taken
                // from the first analyte.
                totalCnt = runData.Analytes.Count * runData.Analytes[0].CurveData.Count * 2 + runData.Analytes[0].CurveData.Count * 2;
            }

            var prProg = new ProgressReportModel(totalCnt)
            {
                TotalCompleted = 0,
            };

            progress?.Report(prProg);

            // Read from the caller's object before runData is replaced by the copy below.
            var inputFilePath = runData?.LastLoadOrSaveFilePath;

            if (runData != null  && runData.Analytes != null)
            {
                // The later changes to display index, calculations and membership are made to this
                // deserialized copy rather than to the caller's instance.
                JData.LoadFromByteArray(runData.SaveToByteArray(), out RunData rund2);
                runData = rund2;

                foreach (var analyte in runData.Analytes)
                {
                    analyte.DisplayIndex = analyte.PendingDisplayIndex;
                    analyte.PerformCalculations(true);
                }

                // OrderBy captures the current collection now, so replacing runData.Analytes on
                // the next line does not empty the sequence being enumerated.
                var orderedAnalytesEnum = runData.Analytes.OrderBy(x => x.DisplayIndex);

                runData.Analytes = new FullyObservableCollection<AnalyteModel>();

                foreach (var analyte in orderedAnalytesEnum)
                {
                    // Excluded analytes are dropped, so they get no summary columns or analyte
                    // sheets.
                    if (analyte.Included)
                    {
                        runData.Analytes.Add(analyte);
                    }
                }
            }

            using (Workbook workbook = new Workbook())
            {
                workbook.Unit = DevExpress.Office.DocumentUnit.Point;
                // Batches the sheet changes; EndUpdate sits in finally so it runs even when
                // cancellation throws mid-build.
                workbook.BeginUpdate();
                try
                {
                    var ws = workbook.Worksheets[0];
                    ws.Name = "Information";
                    InformationWorksheet.Create(ws, runData, filePath, inputFilePath);

                    // Assay sets are taken from the first analyte's curve data, so every analyte
                    // is assumed to share those sets; a null runData fails here and an empty list
                    // yields no assay sets.
                    foreach (var assaySet in runData.Analytes.Take(1).SelectMany(a => a.CurveData))
                    {
                        var wsheet = workbook.Worksheets.Add("A" + assaySet.AssaySet + "_" + "Summary");
                        cts?.Token.ThrowIfCancellationRequested();
                        SummaryWorksheet.Create(wsheet,
                                                runData,
                                                Convert.ToInt32(assaySet.AssaySet));
                        prProg.TickOne(progress);
                    }

                    foreach (var assaySet in runData.Analytes.Take(1).SelectMany(a => a.CurveData))
                    {
                        var wsheet = workbook.Worksheets.Add("A" + assaySet.AssaySet + "_" + "Curves");
                        cts?.Token.ThrowIfCancellationRequested();
                        CurvesWorksheet.Create(wsheet,
                                                    runData,
                                                    dispatcher,
                                                    cts,
                                                    progress,
                                                    prProg,
                                                    Convert.ToInt32(assaySet.AssaySet));
                        prProg.TickOne(progress);
                    }

                    foreach (var assaySet in runData.Analytes.Take(1).SelectMany(a => a.CurveData))
                    {
                        foreach (var analyte in runData.Analytes)
                        {
                            string analyteName = "";
                            if (string.IsNullOrEmpty(analyte.AnalyteName))
                            {
                                analyteName = $"(region {analyte.BeadRegionId})";
                            }
                            else
                            {
                                // Replaces the characters Excel does not allow in sheet names; the
                                // name is then cut to Excel's 31-character limit.
                                analyteName = analyte.AnalyteName.Replace('\\', '_');
                                analyteName = analyteName.Replace('/', '_');
                                analyteName = analyteName.Replace('?', '_');
                                analyteName = analyteName.Replace(':', '_');
                                analyteName = analyteName.Replace('*', '_');
                                analyteName = analyteName.Replace('[', '_');
                                analyteName = analyteName.Replace(']', '_');
                            }

                            var sheetName = "A" + assaySet.AssaySet + "_" + analyteName;
                            var wsheet = workbook.Worksheets.Add(sheetName.Length > 31 ? sheetName.Substring(0, 31) : sheetName);
                            AnalyteWorksheet.Create(wsheet, analyte, dispatcher, Convert.ToInt32(assaySet.AssaySet));
                            prProg.TickOne(progress);

                            cts?.Token.ThrowIfCancellationRequested();
                        }
                    }

                    // Makes the saved file open on the information sheet rather than on the last
                    // added analyte sheet.
                    workbook.Worksheets.ActiveWorksheet = ws;
                }
                finally
                {
                    workbook.EndUpdate();
                }

                // A cancellation here throws before Calculate and saving, so no file is written
                // and the using block disposes the workbook.
                cts?.Token.ThrowIfCancellationRequested();

                // Evaluates the workbook's formulas so the saved file holds computed values.
                workbook.Calculate();
                cts?.Token.ThrowIfCancellationRequested();

                workbook.SaveDocument(filePath, DocumentFormat.OpenXml);

                // Set to 100 regardless of how many ticks were counted, then reported once more.
                prProg.PercentageComplete = 100;
                progress?.Report(prProg);


            }
        }
    }
}
