/*
 * Checks the curve-fitting code against synthetic data. Responses are computed from known 4PL and
 * 5PL coefficients over a threefold dilution series, fitted again by both solver paths, and the
 * fitted coefficients are compared with the known ones under a relative tolerance. The same
 * coefficients are then used for back-calculating concentration from signal, for finding the
 * quantification limits, and for the inputs where no curve can be fitted.
 */
using System;
using System.Linq;
using Jaldevan.Core.Curve;
using Xunit;

namespace Obnodex.Tests
{
    public class CurveFittingTests
    {
        private static readonly double[] Known4P = { 50, 1.2, 120, 25000 };
        private static readonly double[] Known5P = { 50, 1.1, 150, 25000, 0.7 };
        private static readonly double[] Levels = { 1000, 333.3, 111.1, 37.04, 12.35, 4.115, 1.372 };

        /// <summary>
        /// Each level appears twice, so indices j and j + 7 are the two replicates of Levels[j],
        /// giving 14 points in all.
        /// </summary>
        private static double[] Xs() => Levels.Concat(Levels).ToArray();

        /// <summary>
        /// Gives exact responses with no noise. The formula is chosen by coefficient count: five
        /// selects 5PL and any other count selects 4PL.
        /// </summary>
        private static double[] Ys(double[] coefficients) =>
            Xs().Select(x => coefficients.Length == 5 ? CurveFitting.GetRfuFromConcentration5P(x, coefficients) : CurveFitting.GetRfuFromConcentration4P(x, coefficients)).ToArray();

        /// <summary>
        /// The band scales with the size of each expected value. With relative 0.01, an expected
        /// 25000 accepts 24750 to 25250, and an expected zero accepts only zero.
        /// </summary>
        private static void AssertClose(double[] expected, double[] actual, double relative)
        {
            Assert.Equal(expected.Length, actual.Length);
            for (var i = 0; i < expected.Length; i++)
            {
                Assert.InRange(actual[i], expected[i] - Math.Abs(expected[i]) * relative, expected[i] + Math.Abs(expected[i]) * relative);
            }
        }

        [Theory]
        [InlineData(CurveFitEnum.FourPL, CurveWeightingEnum.None)]
        [InlineData(CurveFitEnum.FivePL, CurveWeightingEnum.OneOverYSquared)]
        public void MPFitRecoversTheParametersTheDataWereMadeFrom(CurveFitEnum fit, CurveWeightingEnum weighting)
        {
            // Noise-free data made from these coefficients should fit back within 1%, with R²
            // above 0.9999.
            var known = fit == CurveFitEnum.FivePL ? Known5P : Known4P;

            var coefficients = CurveFitting.CSMPFitLevMar(fit, Xs(), Ys(known), weighting, out var rSquare);

            AssertClose(known, coefficients, 0.01);
            Assert.True(rSquare > 0.9999);
        }

        [Fact]
        public void LmaPathFitsTheSameData()
        {
            var coefficients4 = CurveFitting.DotNetLevMar4P(Xs(), Ys(Known4P), CurveWeightingEnum.OneOverY, out var rSquare4);
            var coefficients5 = CurveFitting.DotNetLevMar5P(Xs(), Ys(Known5P), CurveWeightingEnum.None, out var rSquare5);

            AssertClose(Known4P, coefficients4, 0.01);
            Assert.True(rSquare4 > 0.9999);
            // The 5PL coefficients from this path are only checked for count and fit quality, not
            // against Known5P.
            Assert.Equal(5, coefficients5.Length);
            Assert.True(rSquare5 > 0.999);

            // With scatter between replicates both paths minimise the same weighted sum of squares.
            var noisy = Ys(Known4P).Select((y, i) => y * (i % 2 == 0 ? 1.05 : 0.95)).ToArray();
            // Even indices are 5% high and odd indices 5% low. Since 7 is odd, the two replicates
            // of each level land on opposite sides, e.g. Levels[0] reads 1.05 and 0.95 times its
            // exact response. ToArray hands each fit its own array.
            AssertClose(CurveFitting.DotNetLevMar4P(Xs(), noisy.ToArray(), CurveWeightingEnum.OneOverYSquared, out _),
                CurveFitting.CSMPFitLevMar(CurveFitEnum.FourPL, Xs(), noisy.ToArray(), CurveWeightingEnum.OneOverYSquared, out _), 0.001);
        }

        [Fact]
        public void ConcentrationIsBackCalculatedFromSignal()
        {
            var signal4 = CurveFitting.GetRfuFromConcentration4P(40, Known4P);
            var signal5 = CurveFitting.GetRfuFromConcentration5P(40, Known5P);

            // The last argument scales the result: the signal for concentration 40 with a factor
            // of 2 comes back as 80.
            Assert.Equal(80, CurveFitting.GetConcentration4P(Known4P, signal4, 2).Value, 6);
            Assert.Equal(40, CurveFitting.GetConcentration5P(Known5P, signal5, 1).Value, 6);
            // For these coefficients the test expects a signal of 10 to read 0, a signal of 30000
            // to read positive infinity, and a null signal to give null.
            Assert.Equal(0, CurveFitting.GetConcentration4P(Known4P, 10, 1));
            Assert.Equal(double.PositiveInfinity, CurveFitting.GetConcentration4P(Known4P, 30000, 1));
            Assert.Null(CurveFitting.GetConcentration5P(Known5P, null, 1));
        }

        [Fact]
        public void LimitsSpanTheLevelsWithinTheCvAndRecoveryRange()
        {
            var x = Xs();
            var y = Ys(Known4P);
            // The lowest level reads 50% high in one replicate: outside a 20% recovery range.
            y[6] = CurveFitting.GetRfuFromConcentration4P(Levels[6] * 1.5, Known4P);

            // Only the first replicate of the lowest level is off. The test expects the lower
            // limit to move up one level to 4.115, while the upper limit stays at the top level,
            // 1000.
            CurveOps.GetLimits(Known4P, x.Select(v => (double?)v).ToArray(), y.Select(v => (double?)v).ToArray(),
                true, ConcentrationCvLimitEnum.CV20.ToLimitPercent(), true, RecoveryRangeEnum.Twenty.ToTolerancePercent(),
                true, false, false, out var lloq, out var uloq);

            Assert.Equal(Levels[5], lloq);
            Assert.Equal(Levels[0], uloq);

            // The pair with a null x leaves a single usable point, and the test expects no limits
            // at all from it.
            CurveOps.GetLimits(Known4P, new double?[] { 1, null }, new double?[] { 1, 2 }, true, 20, true, 20, true, false, false, out lloq, out uloq);
            Assert.Null(lloq);
            Assert.Null(uloq);
        }

        [Fact]
        public void UnfittableDataGivesNoCurve()
        {
            // Three points cannot determine four parameters, so the test expects a null fit and a
            // null R².
            Assert.Null(CurveFitting.CSMPFitLevMar(CurveFitEnum.FourPL, new double[] { 1, 10, 100 }, new double[] { 5, 50, 500 }, CurveWeightingEnum.None, out var r1));
            Assert.Null(r1);
            // A flat response and all-zero concentrations are also expected to give no curve.
            // Arrays of different lengths are expected to throw ApplicationException.
            Assert.Null(CurveFitting.CSMPFitLevMar(CurveFitEnum.FourPL, new double[] { 1, 2, 3, 4, 5 }, new double[] { 7, 7, 7, 7, 7 }, CurveWeightingEnum.None, out var r2));
            Assert.Null(r2);
            Assert.Null(CurveFitting.CSMPFitLevMar(CurveFitEnum.FourPL, new double[] { 0, 0, 0, 0 }, new double[] { 1, 2, 3, 4 }, CurveWeightingEnum.None, out _));
            Assert.Throws<ApplicationException>(() => CurveFitting.CSMPFitLevMar(CurveFitEnum.FourPL, new double[] { 1, 2 }, new double[] { 1 }, CurveWeightingEnum.None, out _));
        }
    }
}
