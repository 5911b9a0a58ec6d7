/*
 * Fits four- and five-parameter logistic curves, y = d + (a - d) / (1 + (x/c)^b)^v, to paired x/y
 * data, evaluates and inverts that curve, and scores fits. The MPFit path checks the inputs and
 * reorders both arrays together. It builds weights and start values through SigmoidFitData and
 * runs MPFit.Solve with CSMPFitModels.SigmoidFunc. It accepts the result only if the solver
 * reports success and coefficient 3 exceeds coefficient 0. Accepted coefficients are run back
 * through the forward curve, and GoodnessOfFit turns the fitted y values into R².
 * GetConcentration* invert the curve for an intensity and scale the result by a dilution factor;
 * CurveOps uses the same inverse on standards.
 */
using System;
using System.Linq;
using MPFitLib;

namespace Jaldevan.Core.Curve
{
    /// <summary>
    /// All members are static and keep no state, but the fit methods sort the caller's x and y
    /// arrays in place.
    /// </summary>
    public static class CurveFitting
    {
        #region CS Based Curve Fits (MPFit)

        /// <summary>
        /// Fit the data to the 5 parameter logistic curve
        /// </summary>
        /// <param name="xArray"></param>
        /// <param name="yArray"></param>
        /// <param name="curveWeight"></param>
        /// <param name="rSquare"></param>
        /// <returns></returns>
        public static double[] DotNetLevMar5P(double[] xArray, double[] yArray, CurveWeightingEnum curveWeight, out double? rSquare)
        {
            // GoodnessOfFit fills sse and rmsError, but only R² leaves this method.
            double sse, rmsError;

            // The fitter is set up through its X and Y properties and then run; BestFit, Weights
            // and Coefficients are read only after RunFiveP.
            var fiveParamFit = new FiveParamFit();

            // MUST SORT BY X
            Array.Sort(yArray, xArray);

            // Array.Sort(keys, items) above orders yArray ascending and moves each x with its y.
            // Both caller arrays change in place, and the fitter gets these reordered arrays.
            fiveParamFit.X = xArray;
            fiveParamFit.Y = yArray;
            fiveParamFit.RunFiveP(curveWeight);

            // GoodnessOfFit routes to the unweighted version, so the fitter's Weights only pass
            // the null and length checks. R² is plain 1 - SSE/SST.
            GoodnessOfFit(yArray, fiveParamFit.BestFit, fiveParamFit.Weights, out sse, out var rSq, out rmsError);
            rSquare = rSq;

            // rSquare is always set on this path; the coefficients are whatever the fitter
            // produced.
            return fiveParamFit.Coefficients;
        }

        /// <summary>
        /// Fit the data to the 4 parameter logistic curve
        /// </summary>
        /// <param name="xArray"></param>
        /// <param name="yArray"></param>
        /// <param name="curveWeight"></param>
        /// <param name="rSquare"></param>
        /// <returns></returns>
        public static double[] DotNetLevMar4P(double[] xArray, double[] yArray, CurveWeightingEnum curveWeight, out double? rSquare)
        {
            double sse, rmsError;

            // Follows the same sequence as the five-parameter method, using FourParamFit and
            // RunFourP.
            var fourParamFit = new FourParamFit();

            // MUST SORT BY X
            Array.Sort(yArray, xArray);

            fourParamFit.X = xArray;
            fourParamFit.Y = yArray;
            // Must run after X and Y are set, because BestFit, Weights and Coefficients are read
            // from the fitter afterwards.
            fourParamFit.RunFourP(curveWeight);

            // Weights only pass validation here; sse and rmsError are discarded.
            GoodnessOfFit(yArray, fourParamFit.BestFit, fourParamFit.Weights, out sse, out var rSq, out rmsError);
            rSquare = rSq;

            return fourParamFit.Coefficients;
        }

        #endregion

        #region CS Based LevMar (mpfit--which is based on levmar ported from C++ to C#)

        /// <summary>
        /// Picks the five-parameter model. A null return with a null rSquare means the data were
        /// rejected or the solver did not give an accepted fit.
        /// </summary>
        public static double[] CSMPFitLevMar5P(double[] xArray, double[] yArray, CurveWeightingEnum curveWeight, out double? rSquare)
        {
            return CSMPFitLevMar(CurveFitEnum.FivePL, xArray, yArray, curveWeight, out rSquare);
        }

        /// <summary>
        /// Picks the four-parameter model, with the same null conventions as the five-parameter
        /// wrapper.
        /// </summary>
        public static double[] CSMPFitLevMar4P(double[] xArray, double[] yArray, CurveWeightingEnum curveWeight, out double? rSquare)
        {
            return CSMPFitLevMar(CurveFitEnum.FourPL, xArray, yArray, curveWeight, out rSquare);
        }

        public static double[] CSMPFitLevMar(CurveFitEnum curveFit, double[] xArray, double[] yArray, CurveWeightingEnum curveWeight, out double? rSquare)
        {
            // A length mismatch is the only input problem that throws; every later rejection
            // returns null coefficients and a null rSquare.
            if (xArray.Length != yArray.Length)
            {
                throw new ApplicationException("Curve fit failed, x and y array lengths are not equal.");
            }

            // Empty input is rejected before any sorting or fitting.
            if (xArray.Length == 0)
            {
                rSquare = null;
                return null;
            }

            // A single NaN or infinite y rejects the whole data set; bad points are not dropped.
            foreach (double val in yArray)
            {
                if (double.IsNaN(val) || double.IsInfinity(val))
                {
                    rSquare = null;
                    return null;
                }
            }
            // xAllSame stays true only while every x seen is exactly 0. The first nonzero x clears
            // it.
            var xAllSame = true;
            foreach (var xVal in xArray)
            {
                // NaN or infinite x values reject the data set in the same loop.
                if (double.IsNaN(xVal) || double.IsInfinity(xVal))
                {
                    rSquare = null;
                    return null;
                }

                if (xVal != 0 && xAllSame)
                {
                    xAllSame = false;
                }
            }

            // if all else of x is 0 we cannot fit the curve.
            if (xAllSame)
            {
                // Data whose x values are all zero are returned as unfittable.
                rSquare = null;
                return null;
            }

            // This loop walks xArray and compares each value with the first one, stopping at the
            // first different value. So the data are rejected only when every x equals the first
            // x.
            var yAllSame = true;
            double? yVal1 = null;
            foreach (var yVal in xArray)
            {
                if (yVal1 == null)
                {
                    yVal1 = yVal;
                }
                else if (yVal != yVal1)
                {
                    yAllSame = false;
                    break;
                }
            }

            // checks for non-fitment cases
            if (yAllSame)
            {
                rSquare = null;
                return null;
            }

            // MUST SORT BY X
            Array.Sort(yArray, xArray);

            // Populate SigmoidFitData structure...

            // weights by curve fitting choice
            // arrays hold reference to this structure...
            double[] weights = SigmoidFitData.GetWeights(yArray, curveWeight);
            // yArray was sorted ascending just above, with xArray following it, and the weights
            // are computed from that reordered yArray. Index i of the weights therefore matches
            // index i of the x and y given to SigmoidFitData.
            var sigmoidFitData = new SigmoidFitData(xArray, yArray, weights);
            // The start values depend on the chosen model. Their length sets how many parameters
            // the solver varies, the size of mp_result and the number of mp_par entries.
            var initParams = SigmoidFitData.EstimateInitialParams(curveFit, xArray, yArray);
            var result = new mp_result(initParams.Length);
            var parInfo = new mp_par[initParams.Length];

            // Each parameter gets a newly constructed mp_par; nothing here sets limits or fixed
            // flags.
            for (int i = 0; i < initParams.Length; i++)
                parInfo[i] = new mp_par();

            // Passed to Solve as the user data for SigmoidFunc, carrying the X, Y and EY arrays
            // from sigmoidFitData.
            var customUserVariables = new CustomUserVariable
            {
                X = sigmoidFitData.X,
                Y = sigmoidFitData.Y,
                Ey = sigmoidFitData.EY
            };

            // mp_config = null = default configuration.
            mp_config config = null;

            // -Conversion
            // CSMPFit.MPFit.Solve(f, npar, nio, Ini)  --> initialParams
            //   parInfo --> just auto allocate these's;  or we can pass constraints from LMA
            //  configure;  use default but null..  More important in LMA
            //  vpPtr -->  class we'll drag along with the function and solution.
            // outputFigures out if it's a valid fit--we have equalities to measure against.

            if (MPFit.Solve(CSMPFitModels.SigmoidFunc, sigmoidFitData.Count, initParams.Length,
                            initParams, parInfo, config, customUserVariables, ref result) > 0 && initParams[3]>initParams[0])
            {
                // A fit is kept only when Solve returns a positive status and coefficient 3 (d) is
                // greater than coefficient 0 (a), a rising curve. GetConcentrationSc's clamps
                // assume that same ordering. From here on initParams is treated as the fitted
                // coefficients.
                double[] fittedY = new double[xArray.Length];

                // Fitted y values are computed at each sorted x so they line up with the sorted
                // yArray in GoodnessOfFit.
                for (int i = 0; i < xArray.Length; i++)
                {
                    if (curveFit == CurveFitEnum.FivePL)
                    {
                        // GetRfuFromConcentration5P returns NaN unless initParams has exactly five
                        // entries, and a NaN here carries into R².
                        fittedY[i] = GetRfuFromConcentration5P(xArray[i], initParams);
                    }
                    else if (curveFit == CurveFitEnum.FourPL)
                    {
                        // GetRfuFromConcentration4P likewise needs exactly four entries.
                        fittedY[i] = GetRfuFromConcentration4P(xArray[i], initParams);
                    }
                    else
                    {
                        //unsupported curve fit
                        throw new ApplicationException("Curve fit failed calculated fit quality, the specified curve fit is not supported.");
                    }

                }

                // The weights are checked only for null and length, because GoodnessOfFit ignores
                // them in its sums. sse and rmsError are discarded.
                GoodnessOfFit(yArray, fittedY, weights, out var sse, out var rSq, out var rmsError);
                rSquare = rSq;
            }
            else //Failed to fit Sigmoidal curve to suplied data
            {
                // A failed or rejected fit looks the same to callers as rejected input: null
                // coefficients and a null rSquare.
                rSquare = null;
                initParams = null;
            }

            return initParams;
        }

        #endregion

        /// <summary>
        /// Returns null if any argument is null, and also when the inverse yields NaN. An intensity
        /// at or below coefficient 0 gives 0, and one at or above coefficient 3 gives positive
        /// infinity. GetConcentrationSc throws if coeffs does not have five entries.
        /// </summary>
        public static double? GetConcentration5P(double[] coeffs, double? intensity, double? dilutionFactor)
        {
            if (coeffs == null)
            {
                return null;
            }
            if (dilutionFactor == null)
            {
                return null;
            }
            if (intensity == null)
            {
                return null;
            }

            var conc = GetConcentrationSc(coeffs, intensity.Value, dilutionFactor.Value);

            if (double.IsNaN(conc))
            {
                return null;
            }

            return conc;
        }

        /// <summary>
        /// Accepts four coefficients, or five whose last is exactly 1; any other length throws. The
        /// null rules match GetConcentration5P.
        /// </summary>
        public static double? GetConcentration4P(double[] coeffs, double? intensity, double? dilutionFactor)
        {
            if (coeffs == null)
            {
                return null;
            }
            if (dilutionFactor == null)
            {
                return null;
            }
            if (intensity == null)
            {
                return null;
            }

            if (coeffs.Length != 4)
            {
                if ((coeffs.Length != 5 || coeffs[4] != 1))
                {
                    throw new ApplicationException("Get Concentration failed, 4 coefficients are required.");
                }
            }
            // Copying into a new five-slot array leaves the caller's array untouched. For four
            // coefficients the fifth exponent is set to 1, which reduces the five-parameter
            // inverse to the four-parameter one.
            double[] coeffs5P = new double[5];
            Array.Copy(coeffs, coeffs5P, coeffs.Length);

            if (coeffs.Length == 4)
            {
                coeffs5P[4] = 1;
            }


            var conc = GetConcentrationSc(coeffs5P, intensity.Value, dilutionFactor.Value);

            if (double.IsNaN(conc))
            {
                return null;
            }

            return conc;
        }

        /// <summary>
        /// Evaluates the five-parameter curve at one concentration. A NaN concentration, null
        /// coefficients or a length other than 5 gives NaN.
        /// </summary>
        public static double GetRfuFromConcentration5P(double concentration, double[] coeffs)
        {
            if (double.IsNaN(concentration))
            {
                return double.NaN;
            }
            if (coeffs == null || coeffs.Length != 5)
            {
                return double.NaN;
            }

            var a = coeffs[0];
            var b = coeffs[1];
            var c = coeffs[2];
            var d = coeffs[3];
            var v = coeffs[4];

            // Example: a=0, b=1, c=10, d=100, v=1 at concentration 10 gives 100 + (0 - 100) / (1 +
            // 1)^1 = 50. At concentration 0 and positive b, (0/c)^b is 0 and the result is a.
            var result = d + (a - d) / Math.Pow(1 + Math.Pow((concentration) / c, b), v);

            // An infinite result is reported as NaN, so callers see one marker for unusable
            // values.
            if (double.IsInfinity(result))
            {
                return double.NaN;
            }

            return result;
        }

        /// <summary>
        /// Uses the same formula with v fixed at 1. It requires exactly four coefficients; a
        /// five-entry set gives NaN rather than being cut down.
        /// </summary>
        public static double GetRfuFromConcentration4P(double concentration, double[] coeffs)
        {
            if (double.IsNaN(concentration))
            {
                return double.NaN;
            }
            if (coeffs == null || coeffs.Length != 4)
            {
                return double.NaN;
            }

            var a = coeffs[0];
            var b = coeffs[1];
            var c = coeffs[2];
            var d = coeffs[3];
            var v = 1;

            var result = d + (a - d) / Math.Pow(1 + Math.Pow((concentration) / c, b), v);
            if (double.IsInfinity(result))
            {
                return double.NaN;
            }

            return result;
        }

        /// <summary>
        /// Inverts the five-parameter curve: x = c * (((a - d) / (y - d))^(1/v) - 1)^(1/b) *
        /// dilutionFactor. It returns NaN for unusable input instead of throwing, except for a
        /// wrong coefficient count.
        /// </summary>
        internal static double GetConcentrationSc(double[] coeffs, double intensity, double dilutionFactor)
        {
            if (coeffs == null)
            {
                return double.NaN;
            }

            // Null coefficients give NaN, but a non-null array of the wrong length throws.
            if (coeffs.Length != 5)
            {
                throw new ApplicationException("Get Concentration failed, 5 coefficients are required.");
            }

            if (double.IsNaN(intensity))
            {
                return double.NaN;
            }
            // The dilution factor must be a positive number, otherwise the result is NaN.
            if (double.IsNaN(dilutionFactor) || dilutionFactor <= 0)
            {
                return double.NaN;
            }

            // These clamps assume a < d, the order CSMPFitLevMar requires. An intensity at or
            // below the low asymptote maps to 0, and one at or above the high asymptote maps to
            // positive infinity, which is not turned into NaN.
            if (intensity <= coeffs[0])
            {
                return 0;
            }

            if (intensity >= coeffs[3])
            {
                return double.PositiveInfinity;
            }

            // Example: a=0, b=1, c=10, d=100, v=1, intensity 50, dilution 2. Then (0 - 100) / (50
            // - 100) = 2; 2^1 - 1 = 1; 1^1 = 1; and 10 * 1 * 2 = 20, the forward example at
            // concentration 10 scaled by the dilution.
            var result = coeffs[2] * Math.Pow(Math.Pow((coeffs[0] - coeffs[3]) / (intensity - coeffs[3]), 1 / coeffs[4]) - 1, 1 / coeffs[1]) * dilutionFactor;

            // An infinite result from extreme exponents is reported as NaN, unlike the explicit
            // clamp above.
            if (double.IsInfinity(result))
            {
                return double.NaN;
            }

            // Math.Pow returns NaN for a negative base with a non-integer exponent, which can
            // happen when the inner term drops below zero.
            if (double.IsNaN(result))
            {
                return double.NaN;
            }

            // Negative back-calculated concentrations are clamped to 0.
            if (result < 0)
            {
                return 0;
            }

            return result;
        }

        #region Goodness Of fit

        /// <summary>
        /// Last verified 27-jan-2015
        /// </summary>
        /// <param name="yArray"></param>
        /// <param name="bestFitArray"></param>
        /// <param name="weights"></param>
        /// <param name="sse"></param>
        /// <param name="rSquare"></param>
        /// <param name="rmsError"></param>
        public static void GoodnessOfFit(double[] yArray, double[] bestFitArray, double[] weights, out double sse, out double rSquare, out double rmsError)
        {
            // Routes to the unweighted variant, so weights only pass the null and length checks.
            // Changing this call changes every R² produced by DotNetLevMar* and CSMPFitLevMar.
            GoodnessOfFitNoWeighting(yArray, bestFitArray, weights, out sse, out rSquare, out rmsError);
        }

        /// <summary>
        /// Last verfied 27-jan-2015
        /// adapted from matlab
        /// </summary>
        /// <param name="yArray"></param>
        /// <param name="bestFitArray"></param>
        /// <param name="weights"></param>
        /// <param name="sse"></param>
        /// <param name="rSquare"></param>
        /// <param name="rmsError"></param>
        public static void GoodnessOfFitNI(double[] yArray, double[] bestFitArray, double[] weights, out double sse, out double rSquare, out double rmsError)
        {
            // All three arrays must be non-null, non-empty and of equal length; otherwise this
            // throws.
            if (yArray == null || bestFitArray == null || weights == null)
            {
                throw new ArgumentNullException("yArray, bestFitArray, and weights must not be null");
            }

            if (yArray.Length == 0|| bestFitArray.Length == 0 || weights.Length == 0)
            {
                throw new Exception("yArray, bestFitArray, and weights must not be 0 length");
            }

            if (yArray.Length != bestFitArray.Length || yArray.Length != weights.Length || bestFitArray.Length != weights.Length)
            {
                throw new Exception("All input array lengths must match");
            }

            // SSE weights each squared residual. SST weights each squared deviation from the
            // unweighted mean of y.
            double sseTmp = 0, yMean = yArray.Average(), rSstemp = 0;

            for (var i = 0 ; i < yArray.Length ; i++)
            {
                sseTmp += (bestFitArray[i] - yArray[i]) * (bestFitArray[i] - yArray[i]) * weights[i];
                rSstemp += (yMean - yArray[i]) * (yMean - yArray[i]) * weights[i];
            }

            sse = sseTmp;

            // Constant y gives SST = 0, and R² is then NaN rather than a division result.
            if (rSstemp == 0)
            {
                rSquare = double.NaN;
            }
            else
            {
                rSquare = 1 - sseTmp / rSstemp;
            }

            if (yArray.Length == 0)
            {
                rmsError = double.NaN;
            }
            else
            {
                // RMS divides SSE by the point count, not by degrees of freedom.
                rmsError = Math.Sqrt(sseTmp / yArray.Length);
            }
        }

        /// <summary>
        /// Last verified w/o weights 27-jan-2015
        /// Opposite of above, adapted from PostGA Algorithm, doesn't use weighted sse, no weights
        /// </summary>
        /// <param name="yArray"></param>
        /// <param name="bestFitArray"></param>
        /// <param name="weights"></param>
        /// <param name="sse"></param>
        /// <param name="rSquare"></param>
        /// <param name="rmsError"></param>
        public static void GoodnessOfFitNoWeighting(double[] yArray, double[] bestFitArray, double[] weights, out double sse, out double rSquare, out double rmsError)
        {
            // Runs the same checks as the weighted version. Weights must be non-null and the same
            // length even though the sums ignore them.
            if (yArray == null || bestFitArray == null || weights == null)
            {
                throw new ArgumentNullException("yArray, bestFitArray, and weights must not be null");
            }

            if (yArray.Length == 0 || bestFitArray.Length == 0 || weights.Length == 0)
            {
                throw new Exception("yArray, bestFitArray, and weights must not be 0 length");
            }

            if (yArray.Length != bestFitArray.Length || yArray.Length != weights.Length || bestFitArray.Length != weights.Length)
            {
                throw new Exception("All input array lengths must match");
            }


            double sseTmp = 0, yMean = yArray.Average(), rSstemp = 0;

            for (var i = 0 ; i < yArray.Length ; i++)
            {
                // Example: y = [1, 2, 3], fit = [1, 2, 4], mean 2. SSE = 0 + 0 + 1 = 1 and SST = 1
                // + 0 + 1 = 2, so R² = 1 - 1/2 = 0.5 and RMS = sqrt(1/3) ≈ 0.577.
                sseTmp += (bestFitArray[i] - yArray[i]) * (bestFitArray[i] - yArray[i]);
                rSstemp += (yMean - yArray[i]) * (yMean - yArray[i]);
            }

            sse = sseTmp;

            if (rSstemp == 0)
            {
                rSquare = double.NaN;
            }
            else
            {
                // R² is negative whenever SSE exceeds SST, meaning the fit is worse than the mean.
                rSquare = 1 - sseTmp / rSstemp;
            }

            if (yArray.Length == 0)
            {
                rmsError = double.NaN;
            }
            else
            {
                rmsError = Math.Sqrt(sseTmp / yArray.Length);
            }
        }

        /// <summary>
        /// Last verified 27-jan-2015
        /// </summary>
        /// <param name="yArray"></param>
        /// <param name="bestFitArray"></param>
        /// <param name="weights"></param>
        /// <param name="sse"></param>
        /// <param name="rSquare"></param>
        /// <param name="rmsError"></param>
        public static void GoodnessOfFitExperimental(double[] yArray, double[] bestFitArray, double[] weights, out double sse, out double rSquare, out double rmsError)
        {
            // Multiplies y by its weight before taking the mean and the total sum of squares, and
            // scales each squared residual by weight squared. With all weights 1 it gives the same
            // numbers as the unweighted version.
            if (yArray == null || bestFitArray == null || weights == null)
            {
                throw new ArgumentNullException("yArray, bestFitArray, and weights must not be null");
            }

            if (yArray.Length == 0 || bestFitArray.Length == 0 || weights.Length == 0)
            {
                throw new Exception("yArray, bestFitArray, and weights must not be 0 length");
            }

            if (yArray.Length != bestFitArray.Length || yArray.Length != weights.Length || bestFitArray.Length != weights.Length)
            {
                throw new Exception("All input array lengths must match");
            }

            double[] weightedYArray = new double[yArray.Length];
            for (int i = 0; i < yArray.Length; i++)
            {
                weightedYArray[i] = yArray[i] * weights[i];
            }
            // The mean is taken over the weighted y values, not the raw ones.
            double yMean = weightedYArray.Average();

            double sseTmp = 0, rSstemp = 0;

            for (var i = 0 ; i < yArray.Length ; i++)
            {
                // Residuals use the raw y and fitted values, scaled by weight squared.
                sseTmp += (bestFitArray[i] - yArray[i]) * (bestFitArray[i] - yArray[i]) * weights[i] * weights[i];
                rSstemp += (yMean - yArray[i] * weights[i]) * (yMean - yArray[i] * weights[i]);
            }

            sse = sseTmp;

            if (rSstemp == 0)
            {
                rSquare = double.NaN;
            }
            else
            {
                rSquare = 1 - sseTmp / rSstemp;
            }

            if (yArray.Length == 0)
            {
                rmsError = double.NaN;
            }
            else
            {
                rmsError = Math.Sqrt(sseTmp / yArray.Length);
            }
        }

        #endregion

    }
}
