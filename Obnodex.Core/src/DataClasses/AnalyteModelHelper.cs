using System;
using System.Collections.Generic;
using System.Linq;

namespace Obnodex.Core.DataClasses
{
    public static class AnalyteModelHelper
    {
        /// <summary>
        /// Finds the dilution between neighbouring standards of an assay set. The standards of each
        /// analyte are taken in group order with their expected concentrations; when every
        /// neighbour pair of every analyte has the same ratio (within 1 %, as the well assignments
        /// round divided values to two places) that ratio is the divisor, otherwise it is null.
        /// The direction is down when concentrations rise with the group number, so the highest
        /// group seeds the division. Example: 10000, 3333.33, 1111.11 gives 3 and not down.
        /// </summary>
        public static void CalculateInitialStandardsDivisorAndDirection(IEnumerable<AnalyteModel> analytes, int assaySetToUse,
            out double? standardsDivisor, out bool standardsDirectionDown)
        {
            standardsDivisor = null;
            standardsDirectionDown = false;
            var ratios = new List<double>();
            foreach (AnalyteModel analyte in analytes ?? Enumerable.Empty<AnalyteModel>())
            {
                var concentrations = analyte.Points
                    .Where(p => p.SampleUse == SampleUseEnum.Standard && p.AssaySet == assaySetToUse && p.ExpectedConcentration > 0)
                    .GroupBy(p => p.GroupNumber)
                    .OrderBy(g => g.Key)
                    .Select(g => g.First().ExpectedConcentration.Value)
                    .ToList();
                for (int i = 1; i < concentrations.Count; i++)
                {
                    ratios.Add(concentrations[i - 1] / concentrations[i]);
                }
            }

            if (ratios.Count == 0)
                return;

            bool down = ratios[0] < 1;
            double divisor = down ? 1 / ratios[0] : ratios[0];
            if (ratios.All(r => Math.Abs((down ? 1 / r : r) - divisor) <= divisor * 0.01))
            {
                standardsDivisor = Math.Round(divisor, 2);
                standardsDirectionDown = down;
            }
        }
    }
}
