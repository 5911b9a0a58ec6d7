/*
 * Builds plot points for a fitted logistic curve and finds the quantitation range of a standard
 * curve. GetLimits back-calculates a concentration for each standard's RFU with
 * CurveFitting.GetConcentrationSc at dilution 1 and groups the results by known concentration in
 * ascending order. GetRangeLimitsEmpirical marks each level as passing or failing the CV% and
 * recovery rules, finds runs of consecutive passing levels and picks one run. That run's first and
 * last known concentrations, or the extreme back-calculated values at those levels, become the
 * limits; both stay null when no run covers two or more passing levels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SpatialRange = System.Tuple<int?, int?>;


namespace Jaldevan.Core.Curve
{
    /// <summary>
    /// All members are static. GetLimits sorts its concentration and RFU arrays in place.
    /// </summary>
    public static class CurveOps
    {
        #region Chart Support

        /// <summary>
        /// Create paired values where the x axis is log scale, useful for id  ealized curves and search for lower limits 
        /// </summary>
        /// <param name="minX"></param>
        /// <param name="maxX"></param>
        /// <param name="segments"></param>
        /// <returns></returns>
        public static double[] CreateXAxisLogBasedPlotValues(double minX, double maxX, int segments)
        {
            // Math.Log10 gives negative infinity for 0 and NaN for negative values, so both bounds
            // must be positive for the spacing to mean anything.
            var minXLog = Math.Log10(minX);
            var maxxLog = Math.Log10(maxX);
            // calculate the  difference per segment.
            var diffPerSegment = (maxxLog - minXLog) / segments;
            // Example: minX 1, maxX 1000, segments 3. The logs run from 0 to 3 in steps of 1, the
            // loop adds 10 and 100, and maxX is appended, giving [1, 10, 100, 1000], which is
            // segments + 1 points.
            var coords = new List<double>();

            var currentPoint = minXLog;

            // minX is added as given, not rebuilt from its log, so the first point is exact.
            coords.Add(minX);
            currentPoint = currentPoint + diffPerSegment;

            //-1 per comparison; then we need to account for the front/leading and back/trailing edges added below...
            while (currentPoint < maxxLog)
            {
                // Interior points are evenly spaced in log10 and added while still strictly below
                // log10(maxX).
                coords.Add(Math.Pow(10, currentPoint));
                currentPoint = currentPoint + diffPerSegment;
            }

            // curve range extend for LogLogistic
            // geosuite 2.2 had what appears to have been a bug.  It roundec 10 up to 129 and removed a point without adding one at the end
            // resulting in 9 points.
            if (coords.Count == segments + 1)
            {
                // If rounding leaves an extra interior point just below maxX, the list already
                // holds segments + 1 entries. Dropping the last one keeps the total at segments +
                // 1 once maxX is added.
                coords.RemoveAt(segments);
            }

            // maxX is appended as given, so the last point is exact.
            coords.Add(maxX);

            return coords.ToArray();
        }

        /// <summary>
        /// Coefficients must number four or five; otherwise this throws. The values are read in the
        /// order a, b, c, d and optionally v.
        /// </summary>
        public static double[] CreateYAxisPlotValuesFrom4pOr5P(double[] x, double[] coefficients)
        {
            if (coefficients == null || coefficients.Length < 4 || coefficients.Length > 5)
            {
                throw new ApplicationException("Creating Y axis plot points failed, an insufficient number of coefficients was provided.");
            }

            var a = coefficients[0];
            var b = coefficients[1];
            var c = coefficients[2];
            var d = coefficients[3];
            double v;
            if (coefficients.Length == 5)
            {
                v = coefficients[4];
            }
            else
            {
                // Four coefficients use v = 1, which reduces the curve to the four-parameter form.
                v = 1;
            }

            var yVales = new double[x.Length];
            for (var i = 0; i < x.Length; i++)
            {
                // Uses the same formula as GetRfuFromConcentration5P, but infinite or NaN results
                // are kept as they are.
                yVales[i] = d + ((a - d) / Math.Pow((1 + Math.Pow((x[i] / c), b)), v));		//'4PL
            }

            return yVales;
        }

        #endregion

        #region Quantitation Limits

        /// <summary>
        /// Converts the nullable inputs to plain arrays. Any null, NaN or infinite entry in either
        /// array returns at once with both limits null.
        /// </summary>
        public static void GetLimits(double[] coefficients, double?[] dilutedKnownConcentrations, double?[] rfus, bool useConcentrationCvPercentLimit, double concentrationCvPercentLimit, bool useRecoveryTolerancePercent, 
            double recoveryTolerancePercent,  bool useSampleStandardDeviation, bool allowSinglePointGroupsWhenUsingSampleStandardDeviation, bool useObservedConcentration, out double? lowerLimit, out double? upperLimit)
        {
            lowerLimit = null;
            upperLimit = null;

            var knownConcentations = new List<double>();
            var rfuList = new List<double>();

            if (rfus == null || dilutedKnownConcentrations == null)
            {
                return;
            }

            foreach (double? conc in dilutedKnownConcentrations)
            {
                if (conc == null)
                {
                    return;
                }
                if (double.IsNaN(conc.Value) || double.IsInfinity(conc.Value))
                {
                    return;
                }
                knownConcentations.Add(conc.Value);
            }
            foreach (double? rfu in rfus)
            {
                if (rfu == null)
                {
                    return;
                }
                if (double.IsNaN(rfu.Value) || double.IsInfinity(rfu.Value))
                {
                    return;
                }
                rfuList.Add(rfu.Value);
            }

            GetLimits(coefficients, knownConcentations.ToArray(), rfuList.ToArray(), useConcentrationCvPercentLimit, concentrationCvPercentLimit,
                useRecoveryTolerancePercent, recoveryTolerancePercent, useSampleStandardDeviation, allowSinglePointGroupsWhenUsingSampleStandardDeviation, useObservedConcentration, out var loLimit, out var hiLimit);

            lowerLimit = loLimit;
            upperLimit = hiLimit;
        }

        /// <summary>
        /// Example: known 10 with back-calculated values 9.5 and 11 gives recoveries of 95% and
        /// 110%. With a 20% tolerance the range is 80 to 120, so this returns true; one value of
        /// 7.5 (75%) would make it false.
        /// </summary>
        private static bool AllRecoveriesInRange(double minRecovery, double maxRecovery, double knownConc, double[] concs) 
        {
            foreach (var conc in concs)
            {
                var recovery = conc / knownConc * 100;
                if (recovery < minRecovery || recovery > maxRecovery)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Back-calculates each standard, groups the results by known concentration and turns the
        /// chosen range into limits. Both limits are null when no range is found.
        /// </summary>
        public static void GetLimits(double[] coefficients, double[] dilutedKnownConcentrations, double[] rfus, bool useConcentrationCvPercentLimit, 
            double concentrationCvPercentLimit, bool useRecoveryTolerancePercent, double recoveryTolerancePercent, bool useSampleStandardDeviation, 
            bool allowSinglePointGroupsWhenUsingSampleStandardDeviation, bool useObservedConcentration, 
            out double? lowerLimit, out double? upperLimit)
        {
            // Sorting by concentration, with the RFUs following, keeps each RFU paired with its
            // standard. When this overload is called directly, the caller's arrays are reordered.
            Array.Sort(dilutedKnownConcentrations, rfus);

            // SortedDictionary keeps levels in ascending concentration, and
            // GetRangeLimitsEmpirical treats neighbouring keys as neighbouring levels. Replicates
            // at the same concentration share one list.
            var knownConcData = new SortedDictionary<double, List<double>>();

            for (var i = 0 ; i < dilutedKnownConcentrations.Length ; i++)
            {
                if (!knownConcData.ContainsKey(dilutedKnownConcentrations[i]))
                {
                    knownConcData.Add(dilutedKnownConcentrations[i], new List<double>());
                }

                double conc;
                // A four-coefficient set is padded with v = 1. Any other length goes through
                // unchanged, and GetConcentrationSc throws unless it has five entries.
                if (coefficients.Length == 4)
                {
                    conc = CurveFitting.GetConcentrationSc(new double[] { coefficients[0], coefficients[1], coefficients[2], coefficients[3], 1 }, rfus[i], 1);
                }
                else
                {
                    conc = CurveFitting.GetConcentrationSc(coefficients, rfus[i], 1);
                }
                // Stored values can be 0 or positive infinity from the inverse's clamps, or NaN.
                knownConcData[dilutedKnownConcentrations[i]].Add(conc);
            }

            double rangeLow, rangeHigh;
            bool haveSixOrMorePointsInRange;
            GetRangeLimitsEmpirical(knownConcData, useConcentrationCvPercentLimit, concentrationCvPercentLimit, useRecoveryTolerancePercent, recoveryTolerancePercent, useSampleStandardDeviation, allowSinglePointGroupsWhenUsingSampleStandardDeviation, out rangeLow, out rangeHigh, out haveSixOrMorePointsInRange);

            // -1 is the sentinel for no acceptable range.
            if (rangeLow == -1)
            {
                lowerLimit = null;
            }
            else
            {
                if (useObservedConcentration)
                {
                    // With observed concentrations, the lower limit is the smallest
                    // back-calculated value at the lowest selected level, not the nominal
                    // concentration.
                    var mappedConcs = knownConcData[rangeLow];
                    lowerLimit = mappedConcs.Min();
                }
                else
                {
                    lowerLimit = rangeLow;
                }
            }

            if (rangeHigh == -1)
            {
                upperLimit = null;
            }
            else
            {
                if (useObservedConcentration)
                {
                    // Likewise, the upper limit is the largest back-calculated value at the
                    // highest selected level.
                    var mappedConcs = knownConcData[rangeHigh];
                    upperLimit = mappedConcs.Max();
                }
                else
                {
                    upperLimit = rangeHigh;
                }
            }
        }

        /// <summary>
        /// Last verified 27-jan-2015 
        /// </summary>
        /// <param name="knownConcData"></param>
        /// <param name="rangeLow"></param>
        /// <param name="rangeHigh"></param>
        private static void GetRangeLimitsEmpirical(SortedDictionary<double, List<double>> knownConcData, bool useConcentrationCvPercentLimit,
            double concentrationCvPercentLimit, bool useRecoveryTolerancePercent, double recoveryTolerancePercent, bool useSampleStandardDeviation, 
            bool allowSinglePointGroupsWhenUsingSampleStandardDeviation, out double rangeLow, out double rangeHigh, out bool haveSixOrMorePointsInRange)
        {
            // Both range outputs start at -1, the failure value the caller tests for.
            rangeLow = -1;
            rangeHigh = -1;

            haveSixOrMorePointsInRange = false;

            // concArray, isWithinLimits and the foreach below all follow the same ascending key
            // order, so one index refers to the same level in each.
            var concArray = knownConcData.Keys.ToArray();
            bool[] isWithinLimits = new bool[knownConcData.Count];

            // i advances exactly once per level in every branch below, which keeps isWithinLimits
            // aligned with concArray.
            int i = 0;
            foreach (var levelData in knownConcData)
            {
                // With the CV rule, a level passes only if CV% = sd / mean * 100 is at or below
                // the limit and the recovery check passes.
                if (useConcentrationCvPercentLimit)
                {
                    double cvPercent = 0;
                    double stdDev;


                    if (useSampleStandardDeviation)
                    {
                        var blah = levelData.Value;

                        // A level with a single replicate gets a standard deviation of 0 when this
                        // option allows it. Otherwise the sample standard deviation of that one
                        // point is used.
                        if (allowSinglePointGroupsWhenUsingSampleStandardDeviation && blah.Count() == 1)
                            stdDev = 0;
                        else
                            stdDev = Statistics.CalcStdDevSample(blah.ToArray());
                    }
                    else
                    {
                        stdDev = Statistics.CalcStdDevPop(levelData.Value.ToArray());
                    }

                    var mean = Statistics.CalcMean(levelData.Value.ToArray());

                    // A NaN standard deviation or mean fails the level outright.
                    if (double.IsNaN(stdDev) || double.IsNaN(mean))
                    {
                        isWithinLimits[i++] = false;
                    }
                    else
                    {
                        // Example: mean 10 and sd 1 give a CV of 10%, which passes a 15% limit.
                        cvPercent = (stdDev / mean) * 100;

                        bool recoveryIsWithinLimits = false;
                        if (useRecoveryTolerancePercent)
                        {
                            var minRecovery = 100 - recoveryTolerancePercent;
                            var maxRecovery = 100 + recoveryTolerancePercent;

                            recoveryIsWithinLimits = AllRecoveriesInRange(minRecovery, maxRecovery, levelData.Key, levelData.Value.ToArray());
                        }
                        else
                        {
                            recoveryIsWithinLimits = true;
                        }

                        //may not exceed limit of cv%
                        isWithinLimits[i++] = cvPercent <= concentrationCvPercentLimit && recoveryIsWithinLimits;
                    }
                }
                else
                {
                    // Without the CV rule, a level fails only if its mean is NaN or, when enabled,
                    // a recovery falls outside the tolerance.
                    if (double.IsNaN(Statistics.CalcMean(levelData.Value.ToArray())))
                    {
                        isWithinLimits[i++] = false;
                    }
                    else
                    {
                        if (useRecoveryTolerancePercent)
                        {
                            var minRecovery = 100 - recoveryTolerancePercent;
                            var maxRecovery = 100 + recoveryTolerancePercent;

                            isWithinLimits[i++] = AllRecoveriesInRange(minRecovery, maxRecovery, levelData.Key, levelData.Value.ToArray());
                        }
                        else
                        {
                            isWithinLimits[i++] = true;
                        }
                    }
                }
            }


            // Each run is stored as (first index, last index); the end stays null while the run is
            // still open.
            var pairs = new List<SpatialRange>();

            var rangeStarted = false;
            SpatialRange currentRange = null;

            // build pairs...
            for (i = 0 ; i < isWithinLimits.Length ; i++)
            {
                if (isWithinLimits[i])
                {
                    if (!rangeStarted)
                    {
                        rangeStarted = true;
                        // A run opens at the first passing level after a failing one, or at index
                        // 0.
                        currentRange = new SpatialRange(i, null);
                    }
                }
                else
                {
                    if (rangeStarted)
                    {
                        rangeStarted = false;
                        // A failing level closes the open run at the previous index.
                        currentRange = new SpatialRange(currentRange.Item1, i - 1);
                        pairs.Add(currentRange);
                        currentRange = null;
                    }
                }
            }

            if (rangeStarted)
            {
                rangeStarted = false;
                // A run still open at the end closes at the last level.
                currentRange = new SpatialRange(currentRange.Item1, isWithinLimits.Length - 1);
                pairs.Add(currentRange);
                currentRange = null;
            }

            // always evaluate the set of ranges with >1 length... if there's more than one that is length 1 it's still considered a failure.
            pairs = new List<SpatialRange>(pairs.Where(r => r.Item2 - r.Item1 > 0));

            // Runs of one level were removed just above (end minus start must be greater than 0),
            // so an isolated passing level never becomes the range. Example: [F, T, T, F, T, T, T,
            // F] gives runs (1, 2) and (4, 6).
            if (pairs.Count == 0)
            {
                rangeLow = -1; //failure
                rangeHigh = -1; //failure
                haveSixOrMorePointsInRange = false;
                return;
            }
            if (pairs.Count == 1)
            {
                rangeLow = concArray[pairs[0].Item1.Value];
                rangeHigh = concArray[pairs[0].Item2.Value];
                // The length counts levels as end - start + 1, so indices 0 to 5 count as six.
                haveSixOrMorePointsInRange = ((pairs[0].Item2.Value - pairs[0].Item1.Value) + 1) >= 6;
                return;
            }

            // In the example above the longest length is 3, so (4, 6) is the only candidate.
            int longestLength = 0;
            foreach (var pair in pairs)
            {
                var length = (pair.Item2.Value - pair.Item1.Value) + 1;
                if (length > longestLength)
                {
                    longestLength = length;
                }
            }

            var candidatePairs = new List<SpatialRange>();


            foreach (var pair in pairs)
            {
                if (((pair.Item2.Value - pair.Item1.Value) + 1) == longestLength)
                {
                    candidatePairs.Add(pair);
                }
            }

            if (candidatePairs.Count == 1)
            {
                rangeLow = concArray[candidatePairs[0].Item1.Value];
                rangeHigh = concArray[candidatePairs[0].Item2.Value];
                haveSixOrMorePointsInRange = ((candidatePairs[0].Item2.Value - candidatePairs[0].Item1.Value) + 1) >= 6;
                return;
            }
            else
            {
                // With an odd number of equally long runs, the middle one in ascending order is
                // taken; three candidates pick index 1.
                if (candidatePairs.Count % 2 == 1)
                {
                    var chosenInstance = (int)(candidatePairs.Count / 2);
                    rangeLow = concArray[candidatePairs[chosenInstance].Item1.Value];
                    rangeHigh = concArray[candidatePairs[chosenInstance].Item2.Value];
                    haveSixOrMorePointsInRange = ((candidatePairs[chosenInstance].Item2.Value - candidatePairs[chosenInstance].Item1.Value) + 1) >= 6;
                    return;
                }
                else
                {
                    // With an even number of ties, the run whose centre is closest to the middle
                    // index of all levels wins. Example: 8 levels and candidates (0, 1) and (5, 6)
                    // give a halfway point of 3.5 and centres 0.5 and 5.5, so (5, 6) wins. The
                    // strict < keeps the earlier run on equal distance.
                    var halfwayPoint = Convert.ToDouble((concArray.Length - 1.0) / 2.0);
                    SpatialRange halfwayClosestPair = null;
                    var diff = double.MaxValue;

                    //locate pair that best spans the middle of the standard curve.
                    foreach (var pair in candidatePairs)
                    {
                        var pairCenter = Convert.ToDouble(pair.Item1.Value + pair.Item2.Value) / 2.0;
                        var diffThisPair = Math.Abs(halfwayPoint - pairCenter);
                        if (diffThisPair < diff)
                        {
                            halfwayClosestPair = pair;
                            diff = diffThisPair;
                        }
                    }

                    rangeLow = concArray[halfwayClosestPair.Item1.Value];
                    rangeHigh = concArray[halfwayClosestPair.Item2.Value];
                    haveSixOrMorePointsInRange = ((halfwayClosestPair.Item2.Value - halfwayClosestPair.Item1.Value) + 1) >= 6;
                }
            }
        }

        #endregion
    }
}
