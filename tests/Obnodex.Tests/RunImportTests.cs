/*
 * Imports a sample Luminex CSV run and checks the whole path from file to results. The parsed run
 * becomes RunData with one AnalyteModel per analyte, each holding its wells, fitted standard
 * curve, quantification limits and back-calculated concentrations. Other tests edit a copy of the
 * file to provoke import errors and integrity failures, save and reopen a run, refit after
 * excluding standards or removing outliers, and derive the standards' common dilution. Each test
 * builds its own RunData from the file, so edits stay local to that test.
 */
using System;
using System.IO;
using System.Linq;
using Jaldevan.Core.Curve;
using Jaldevan.Core.Data;
using Obnodex.Core.DataClasses;
using Obnodex.Core.DataService;
using Obnodex.Core.LuminexCsv.Models;
using Xunit;
using AnalyteModel = Obnodex.Core.DataClasses.AnalyteModel;

namespace Obnodex.Tests
{
    /// <summary>LuminexDataFileService.Errors is static, so these tests run one at a time.</summary>
    [Collection("CsvImport")]
    public class RunImportTests : IDisposable
    {
        /// <summary>
        /// The sample is read from a data folder under the test output directory, so the build must
        /// copy it there.
        /// </summary>
        private static readonly string SamplePath = Path.Combine(AppContext.BaseDirectory, "data", "cytokine_run.csv");
        /// <summary>
        /// Each test instance gets a fresh temporary folder for edited copies and saved runs;
        /// Dispose deletes it with all its contents.
        /// </summary>
        private readonly string _folder = Directory.CreateTempSubdirectory("obnodex-run").FullName;

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Applies a text edit to the sample and writes it to one fixed file name, so each call
        /// overwrites the previous edited copy.
        /// </summary>
        private string CopyOfSample(Func<string, string> edit)
        {
            var path = Path.Combine(_folder, "edited.csv");
            File.WriteAllText(path, edit(File.ReadAllText(SamplePath)));
            return path;
        }

        [Fact]
        public void CsvRunOpensWithFittedCurves()
        {
            var run = LuminexDataFileService.Create(SamplePath);
            Assert.NotNull(run);
            // DataIntegrity is true for the file as shipped; ImportErrorsAreReported shows that
            // editing a field makes it false.
            Assert.True(run.DataIntegrity);

            var runData = new RunData(run);

            Assert.Equal(new[] { "IL-6", "IL-8", "TNF-a" }, runData.Analytes.Select(a => a.AnalyteName));
            Assert.Equal(new[] { 12, 18, 25 }, runData.Analytes.Select(a => a.BeadRegionId));
            foreach (var analyte in runData.Analytes)
            {
                Assert.Equal(96, analyte.Points.Count);
                // For each analyte, 2 blank, 14 standard, 2 control and 8 unknown wells plus 70
                // unused ones make up the 96.
                var uses = analyte.Points.GroupBy(p => p.SampleUse).ToDictionary(g => g.Key, g => g.Count());
                Assert.Equal(2, uses[SampleUseEnum.Blank]);
                Assert.Equal(14, uses[SampleUseEnum.Standard]);
                Assert.Equal(2, uses[SampleUseEnum.Control]);
                Assert.Equal(8, uses[SampleUseEnum.Unknown]);
                Assert.Equal(70, uses[SampleUseEnum.None]);

                var well = analyte.Points.Single(p => p.WellName == "C1");
                // The net value of well C1 is its raw MFI minus 15.5, and C1 holds the 10000
                // standard.
                Assert.Equal(well.Mfi.Value - 15.5, well.NetMfi.Value, 6);
                Assert.Equal(10000, well.ExpectedConcentration);

                var curve = analyte.CurveData.Single();
                Assert.Equal(CurveFitEnum.FivePL, curve.CurveFit);
                Assert.True(curve.RSquared > 0.999, $"{analyte.AnalyteName} r2 {curve.RSquared}");
                // The lower limit is the lowest standard, 13.72, for all three analytes.
                Assert.Equal(13.72, curve.LLOQ);
                // The top TNF-a standards sit on the plateau, where the replicates' CV passes 20%.
                Assert.Equal(analyte.AnalyteName == "TNF-a" ? 3333.33 : 10000, curve.ULOQ);
                Assert.Equal("pg/mL", analyte.Units);

                // Every well of each sample must read within 5% of the given value, e.g. 570 to
                // 630 for Unknown1.
                AssertConcentration(analyte, "Unknown1", 600);
                AssertConcentration(analyte, "Unknown3", 90);
                AssertConcentration(analyte, "Control1", 250);
            }
        }

        [Fact]
        public void ImportErrorsAreReported()
        {
            // Replacing country code 409 with 41 makes the import return null and leaves the
            // message in the static Errors list.
            Assert.Null(LuminexDataFileService.Create(CopyOfSample(t => t.Replace("\"Country Code\",\"409\"", "\"Country Code\",\"41\""))));
            Assert.Contains("Country Code '41' Not Supported!", LuminexDataFileService.Errors);

            // Changing only the operator still imports, but the integrity check fails and RunData
            // marks the file as modified outside the program.
            var edited = LuminexDataFileService.Create(CopyOfSample(t => t.Replace("\"Operator\",\"Tech1\"", "\"Operator\",\"Tech2\"")));
            Assert.False(edited.DataIntegrity);
            Assert.True(new RunData(edited).InfoData.SystemData.CsvFileWasModifiedOutsideProgram);

            // A missing file also returns null, with at least one error recorded.
            Assert.Null(LuminexDataFileService.Create(Path.Combine(_folder, "missing.csv")));
            Assert.NotEmpty(LuminexDataFileService.Errors);

            // A row short of values still opens, and plates count up to the highest plate number.
            Assert.NotNull(LuminexDataFileService.Create(CopyOfSample(t => t.Replace("\"17234.8\",\"14523.3\",\"23179.8\",\"152\"", "\"17234.8\""))));
            // Changing one well's location text from plate 1 to plate 2 gives two plates.
            Assert.Equal(2, LuminexDataFileService.Create(CopyOfSample(t => t.Replace("\"1(1,A1)\",\"Background0\",\"14.0\"", "\"1(2,A1)\",\"Background0\",\"14.0\""))).Plates.Count);
        }

        [Fact]
        public void RunSavesAndReopens()
        {
            var runData = new RunData(LuminexDataFileService.Create(SamplePath));
            runData.InfoData.NotesData.Notes = "checked";
            var path = Path.Combine(_folder, "run.obnodex");

            // Saving records the path on the saved object, and loading records it on the reopened
            // one. Equal ToString output, counts, program name, notes and calibrator lot show that
            // the content came back intact.
            runData.SaveToFile(path);
            JData.LoadFromFile(path, out RunData reopened);

            Assert.Equal(path, runData.LastLoadOrSaveFilePath);
            Assert.Equal(path, reopened.LastLoadOrSaveFilePath);
            Assert.Equal(runData.ToString(), reopened.ToString());
            Assert.Equal(3, reopened.Analytes.Count);
            Assert.Equal(96, reopened.Analytes[0].Points.Count);
            Assert.Equal("xPONENT", reopened.InfoData.SystemData.Program);
            Assert.Equal("checked", reopened.InfoData.NotesData.Notes);
            Assert.Equal("MPX-CAL-K12", reopened.InfoData.CalibrationData.Calibrators_Magpix.Single().Lot);
        }

        [Fact]
        public void ExcludedStandardsAndOutliersAreLeftOutOfTheRefit()
        {
            var runData = new RunData(LuminexDataFileService.Create(SamplePath));
            var analyte = runData.Analytes.Single(a => a.AnalyteName == "TNF-a");
            var curve = analyte.CurveData.Single();
            var coefficients = curve.Coefficients;

            // Standard7 is the 13.72 level. Excluding both its wells and setting the flag makes
            // PerformCalculations refit, and the test reads the new results through the same curve
            // object.
            foreach (var point in analyte.Points.Where(p => p.SampleName == "Standard7"))
            {
                point.Included = false;
            }
            analyte.NeedsCurveAndLoqCalculation = true;
            analyte.PerformCalculations();

            Assert.NotEqual(coefficients, curve.Coefficients);
            // With 13.72 gone, the lower limit moves up one threefold step to 41.15.
            Assert.Equal(41.15, curve.LLOQ);

            // Standard1 reads 118% and 87%: outside a 10% recovery range, so both wells drop out.
            curve.RecoveryRange = RecoveryRangeEnum.Ten;
            // The outlier flag makes the next PerformCalculations drop standards that fall outside
            // the new 10% range. Standard3 stays in, so only out-of-range wells are removed.
            analyte.NeedsOutlierRemoval = true;
            analyte.PerformCalculations();

            Assert.All(analyte.Points.Where(p => p.SampleName == "Standard1"), p => Assert.False(p.Included));
            Assert.All(analyte.Points.Where(p => p.SampleName == "Standard3"), p => Assert.True(p.Included));
            Assert.True(curve.RSquared > 0.999);
        }

        [Fact]
        public void StandardsDivisorIsTheCommonDilutionOfTheAssaySetsStandards()
        {
            var runData = new RunData(LuminexDataFileService.Create(SamplePath));

            // 10000, 3333.33 ... 13.72: a threefold series, highest concentration in group 1.
            AnalyteModelHelper.CalculateInitialStandardsDivisorAndDirection(runData.Analytes, 1, out var divisor, out var down);
            // Each step divides by 3, and concentration falls as the group number rises, so down
            // is false.
            Assert.Equal(3, divisor);
            Assert.False(down);

            // No standards in assay set 2.
            AnalyteModelHelper.CalculateInitialStandardsDivisorAndDirection(runData.Analytes, 2, out divisor, out down);
            Assert.Null(divisor);

            // Concentrations rising with the group number seed the division from the last group.
            var rising = new AnalyteModel();
            foreach (var (group, concentration) in new[] { (1, 12.5), (2, 25.0), (3, 50.0) })
            {
                // Here concentration doubles with each group, so the divisor is 2 and down is
                // true.
                rising.Points.Add(new AnalytePoint { SampleUse = SampleUseEnum.Standard, AssaySet = 1, GroupNumber = group, ExpectedConcentration = concentration });
            }
            AnalyteModelHelper.CalculateInitialStandardsDivisorAndDirection(new[] { rising }, 1, out divisor, out down);
            Assert.Equal(2, divisor);
            Assert.True(down);

            // One standard off the series leaves no common divisor.
            foreach (var point in runData.Analytes[1].Points.Where(p => p.SampleName == "Standard4"))
            {
                // 500 is not a threefold step from its neighbours 1111.11 and 123.46 in
                // Analytes[1], and this alone makes the result null for the whole assay set.
                point.ExpectedConcentration = 500;
            }
            AnalyteModelHelper.CalculateInitialStandardsDivisorAndDirection(runData.Analytes, 1, out divisor, out down);
            Assert.Null(divisor);
        }

        private static void AssertConcentration(AnalyteModel analyte, string sample, double expected)
        {
            foreach (var point in analyte.Points.Where(p => p.SampleName == sample))
            {
                Assert.InRange(point.Concentration.Value, expected * 0.95, expected * 1.05);
            }
        }
    }
}
