/*
 * Builds a two-column run information sheet: a merged title banner, then labels written down
 * column A with a running row counter and styled as a block. The counter is then reset and the
 * values are written down column B in the same order, so each label row needs a matching increment
 * in the value pass or values line up against the wrong labels. Values come from the two paths
 * passed in, the current UTC time, the executing assembly's version and null-conditional chains
 * through runData.InfoData, so a missing section leaves its cells blank. The notes row is fitted
 * last so its text is readable.
 */
using DevExpress.Spreadsheet;
using Obnodex.Core.DataClasses;
using System;
using System.IO;
using System.Reflection;

namespace Obnodex.Reporting
{
    public static class InformationWorksheet
    {
        /// <summary>
        /// runData itself must not be null; its InfoData and the sections under it may be.
        /// </summary>
        public static void Create(Worksheet ws, RunData runData, string reportFilePath, string sourceFilePath)
        {
            string featureName = "Obnodex";

            // Title
            ws.Cells["A1"].Value = $"JaldeVan {featureName} Run Report";
            // The title spans A1:B1 as one merged cell.
            CellRange titleRange = ws.Range.FromLTRB(0, 0, 1, 0);
            titleRange.Merge();

            // Classic Theme
            titleRange.Font.Color = System.Drawing.Color.White;
            titleRange.Font.Size = 22;
            titleRange.FillColor = System.Drawing.Color.FromArgb(20, 26, 71);

            titleRange.Alignment.Horizontal = SpreadsheetHorizontalAlignment.Center;
            titleRange.Alignment.Vertical = SpreadsheetVerticalAlignment.Center;
            titleRange.ColumnWidth = 600;
            titleRange.RowHeight = 100;

            // Row 0 holds the title, so labels start at row index 1.
            int i = 1;

            // File Info
            ws.Columns[0][i].Value = "Report File Name";
            ws.Columns[1][i].Borders.TopBorder.Color = System.Drawing.Color.White;

            ws.Columns[0][++i].Value = "Report Create Date (UTC)";

            ws.Columns[0][++i].Value = $"{featureName} File Name";

            ws.Columns[0][++i].Value = $"{featureName} Version";

            // Blank label rows are spacers; the value pass writes a matching blank for each.
            ws.Columns[0][++i].Value = "";

            // Run Info Label
            ws.Columns[0][++i].Value = "Run Information";
            // The header row's index is kept so it can be merged and restyled after the label
            // block is styled.
            int runInfoPosition = i;

            // Run Info
            ws.Columns[0][++i].Value = "Program Name";

            ws.Columns[0][++i].Value = "Program Version";

            ws.Columns[0][++i].Value = "Instrument Type";

            ws.Columns[0][++i].Value = "Instrument SN";

            ws.Columns[0][++i].Value = "Operator";

            ws.Columns[0][++i].Value = "Computer Name";

            ws.Columns[0][++i].Value = "Country Code";

            ws.Columns[0][++i].Value = "CSV File Name";

            ws.Columns[0][++i].Value = "CSV File Create Date";

            ws.Columns[0][++i].Value = "CSV File Integrity Status";

            ws.Columns[0][++i].Value = "";

            // Batch Info
            ws.Columns[0][++i].Value = "Batch Name";

            ws.Columns[0][++i].Value = "Batch Version";

            ws.Columns[0][++i].Value = "";

            // Notes
            ws.Columns[0][++i].Value = "Notes";
            ws.Columns[0][i].Alignment.Vertical = SpreadsheetVerticalAlignment.Top;

            // The label block covers A2 down to the Notes row, including the spacer and header
            // rows.
            CellRange topCol = ws.Range.FromLTRB(0, 1, 0, i);
            topCol.Font.Bold = true;
            topCol.FillColor = System.Drawing.Color.WhiteSmoke; // Classic Theme
            topCol.Borders.SetAllBorders(System.Drawing.Color.White, BorderLineStyle.Thin);
            topCol.Alignment.Horizontal = SpreadsheetHorizontalAlignment.Right;
            topCol.Alignment.Indent = 1;
            topCol.AutoFitColumns();

            // Run Info
            CellRange topRun = ws.Range.FromLTRB(0, runInfoPosition, 1, runInfoPosition);
            // Merging and restyling run after the block styling, so this header loses the block's
            // bold and takes a larger font across both columns.
            topRun.Merge();
            topRun.Font.Color = System.Drawing.Color.Black; // Classic Theme
            topRun.Font.Bold = false;
            topRun.Font.Size = 14;
            topRun.FillColor = System.Drawing.Color.WhiteSmoke; // Classic Theme
            topRun.Alignment.Horizontal = SpreadsheetHorizontalAlignment.Center;
            topRun.Alignment.Vertical = SpreadsheetVerticalAlignment.Center;
            // The spacer row just above the header is set back to white, separating the header
            // from the file details.
            ws.Columns[0][runInfoPosition-1].FillColor = System.Drawing.Color.White;

            // The value pass restarts at the first label row; each ++i below must match one label
            // above.
            i = 1;

            // Report file name.
            ws.Columns[1][i].Value = reportFilePath;
            ws.Columns[1][i].Borders.TopBorder.Color = System.Drawing.Color.White;

            // Report creation date
            ws.Columns[1][++i].Value = DateTime.UtcNow;
            ws.Columns[1][i].Alignment.Horizontal = SpreadsheetHorizontalAlignment.Left;
            // The date is written as a value with a display format, and the label marks it as UTC.
            ws.Columns[1][i].NumberFormat = "m/d/yyyy h:mm AM/PM";

            // Source file name.
            ws.Columns[1][++i].Value = sourceFilePath;

            // Featurename version.
            ws.Columns[1][++i].Value = $"{Assembly.GetExecutingAssembly().GetName().Version}";

            // This blank and the next one align with the spacer and the Run Information header.
            ws.Columns[1][++i].Value = ""; // spacer line

            // Label for Run Information
            ws.Columns[1][++i].Value = ""; // Header line spacer

            // Program Name
            ws.Columns[1][++i].Value = runData.InfoData?.SystemData?.Program;

            // Program Version
            ws.Columns[1][++i].Value = runData.InfoData?.SystemData?.Build;

            // Instrument Type
            ws.Columns[1][++i].Value = runData.InfoData?.SystemData?.InstrumentType;

            // Instrument SN
            ws.Columns[1][++i].Value = runData.InfoData?.SystemData?.InstrumentSN;

            // Operator
            ws.Columns[1][++i].Value = runData.InfoData?.SystemData?.Operator;

            // Computer Name
            ws.Columns[1][++i].Value = runData.InfoData?.SystemData?.ComputerName;

            // Country Code
            ws.Columns[1][++i].Value = runData.InfoData?.SystemData?.CountryCode;

            // CSV FileName
            ws.Columns[1][++i].Value = runData.InfoData?.SystemData?.CsvFileName;

            // CSV File Date
            ws.Columns[1][++i].Value = runData.InfoData?.SystemData?.CsvFileCreateDate;

            // CSV File Integrity Status
            ws.Columns[1][++i].Value = runData.InfoData?.SystemData?.CsvFileIntegrityMessage;

            // Matches the blank label after CSV File Integrity Status.
            ws.Columns[1][++i].Value = ""; // spacer line

            // Batch Name
            ws.Columns[1][++i].Value = runData.InfoData?.BatchSampleData?.BatchName;

            // Batch Version
            ws.Columns[1][++i].Value = runData.InfoData?.BatchSampleData?.BatchVersion;
            // Matches the blank label before Notes.
            ws.Columns[1][++i].Value = "";

            // Note to System
            ws.Columns[1][++i].Value = runData.InfoData?.NotesData?.Notes;
            // The notes value is spread vertically in its cell while the Notes label stays at the
            // top.
            ws.Columns[1][i].Alignment.Vertical = SpreadsheetVerticalAlignment.Distributed;

            // Fit the notes row so the data is legible
            ws.Rows[i].AutoFit();
        }
    }
}
