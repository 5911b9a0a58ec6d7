/*
 * Fills one assay set's summary sheet. It writes a styled header with seven fixed columns and one
 * column per analyte. It then writes one row per matching aggregate with its sample details and
 * concentrations, followed by a closing note. Analyte headers are written as names first, and get
 * an italic units line only after the data is placed and the columns are auto-fitted.
 */
using DevExpress.Spreadsheet;
using Obnodex.Core.DataClasses;
using System;
using System.Drawing;
using System.Linq;
using Obnodex.Results.Models;

namespace Obnodex.Reporting
{
    public static class SummaryWorksheet
    {
        public static void Create(Worksheet ws, RunData runData, int assaySet)
        {
            int rowNumber = 2;

            ws.Rows[0].RowHeight = ws.Rows[0].RowHeight * 2;

            // The header has seven fixed columns (indices 0–6) plus one per analyte, so with 3
            // analytes the styled header spans A1 through J1.
            var boldRows = ws.Range.FromLTRB(0, 0, (runData.Analytes?.Count() ?? 0) + 6, 0);
            boldRows.Font.Bold = true;
            boldRows.FillColor = System.Drawing.Color.WhiteSmoke;
            boldRows.Borders.SetAllBorders(System.Drawing.Color.White, BorderLineStyle.Thin);

            ws.Cells["A1"].Value = "Assay Set";
            ws.Cells["B1"].Value = "Sample";
            ws.Cells["C1"].Value = "Use";
            ws.Cells["D1"].Value = "Plate";
            ws.Cells["E1"].Value = "Well(s)";
            ws.Cells["F1"].Value = "n";
            ws.Cells["G1"].Value = "Included";

            int analyteStartCol = 7;

            // Without analytes only the fixed header is written, and no data rows or note follow.
            if (runData.Analytes == null) { return; }

            foreach (var analyte in runData.Analytes)
            {
                ws.Columns[analyteStartCol][0].Alignment.Horizontal = SpreadsheetHorizontalAlignment.Center;
                ws.Columns[analyteStartCol][0].Alignment.Vertical = SpreadsheetVerticalAlignment.Distributed;
                ws.Columns[analyteStartCol][0].Value = analyte.AnalyteName;

                analyteStartCol++;
            }


            var aggs = new MultiAnalyteAggregateCollection(runData.Analytes);
            var rn = rowNumber;

            foreach (var a in aggs)
            {
                if (a.AssaySet != assaySet) { continue; }

                ws.Cells[$"A{rn}"].Value = a.AssaySet;
                ws.Cells[$"B{rn}"].Value = a.SampleName;
                ws.Cells[$"C{rn}"].Value = a.SampleUse.ToString();
                ws.Cells[$"D{rn}"].Value = a.PlateId;
                ws.Cells[$"E{rn}"].Value = a.WellName;
                ws.Cells[$"F{rn}"].Value = a.IncludedCount;
                ws.Cells[$"G{rn}"].Value = a.Included;

                var c = 7;
                // Cell addresses use 1-based rows while Columns[c][r] is 0-based, so r = rn - 1
                // hits the same row. Values start at index 7 (column H), in the same order as the
                // header.
                var r = rn - 1;
                foreach (var ap in a.AnalytePoints)
                {
                    var cell = ws.Columns[c][r];
                    cell.Value = ap.Concentration;
                    cell.NumberFormat = "0.00";
                    // A non-empty status only changes the font color; the value is still written.
                    if (!string.IsNullOrEmpty(ap.ConcentrationStatus))
                    {
                        cell.Font.Color = Color.FromArgb(255, 170, 102, 54);
                    }

                    c++;
                }

                rn++;
            }

            ws.GetDataRange().AutoFitColumns();

            bool haveUnitValue = false;

            // If even one analyte has units on its first curve entry, every header gets a units
            // line, left blank where an analyte has none; otherwise every header gets " Conc.".
            // Reading index 0 requires each analyte to have at least one curve entry.
            haveUnitValue = runData.Analytes
                .FirstOrDefault(x => !string.IsNullOrEmpty(x.CurveData[0]?.Units)) != null;

            analyteStartCol = 7;
            foreach (var analyte in runData.Analytes)
            {
                // The existing name is read back as rich text so the italic run is appended after
                // it rather than replacing it.
                var rtb = ws.Columns[analyteStartCol][0].GetRichText();
                var rtbFont = new RichTextRunFont(ws.Columns[analyteStartCol][0].Font.Name, ws.Columns[analyteStartCol][0].Font.Size);
                rtbFont.Italic = true;
                if (haveUnitValue)
                {
                    if (analyte.CurveData[0]?.Units != null)
                    {
                        rtb.AddTextRun(Environment.NewLine + " " + analyte.CurveData[0].Units, rtbFont);
                    }
                    else
                    {
                        rtb.AddTextRun(Environment.NewLine, rtbFont);
                    }
                }
                else
                {
                    rtb.AddTextRun(Environment.NewLine + " Conc.", rtbFont);
                }

                ws.Columns[analyteStartCol][0].SetRichText(rtb);

                analyteStartCol++;
            }

            // rn is the next 1-based row but is used here as a 0-based index, so one blank row
            // separates data and note: with rows 2–3 filled, rn is 4 and the note lands in row 5.
            ws.Rows[rn][0].Value = "Note: Red indicates an issue with the reported concentration value (such as out of range). See specific analyte worksheet for details.";
            ws.Rows[rn][0].Font.Italic = true;
        }
    }
}
