using System;
using System.Collections.Generic;
using System.Linq;

namespace Jaldevan.Core.Curve
{
	//This class exists to
	//1. Hold the fit data (x, y)
	//2. Provide input for the fit through the getters
	//3. Provide output from the fit through the setters
	public class SigmoidFitData
	{
        //Construct
        public SigmoidFitData(double[] x, double[] y, double[] weights)
        {
            // Count comes from y alone, so x is assumed to have the same length.
            this.X = x;
            this.Y = y;
            this.Count = y.Length;
            this.EY = new double[y.Length];

            // A supplied weights array is kept as given and replaces the freshly allocated array.
            // With null, every point gets weight 1.
            if(weights != null) {
                //Use input weights
                this.EY = weights;
            } else {
                //Default to uniform 1 weights
                for(int i = 0; i < this.Count; i++) {
                    this.EY[i] = 1;
                }
            }
        }
        
        public double [] X {get;}
        public double[] Y { get;}
        public double[] EY { get; }
        public int Count { get; }

        /// <summary>
        /// Same weighting rule as the fit classes. For y = 4, 1/y² gives 0.0625 and 1/y gives 0.25.
        /// A value of zero or below gets weight 0. An unknown weighting throws only when some value
        /// is above zero.
        /// </summary>
        public static double[] GetWeights(double[] data, CurveWeightingEnum curveWeighting)
        {
            var dataWeighted = new List<double>();

            foreach (var item in data)
            {
                if (item > 0)
                {
                    switch (curveWeighting)
                    {
                        case CurveWeightingEnum.OneOverYSquared:
                            dataWeighted.Add(Math.Pow(1 / item, 2));
                            break;
                        case CurveWeightingEnum.OneOverY:
                            dataWeighted.Add(1 / item);
                            break;
                        case CurveWeightingEnum.None:
                            dataWeighted.Add(1);
                            break;
                        default:
                            throw new ApplicationException("Get weights failed, an unexpected curve weighting options was encountered.");
                    }
                }
                // Catch case where value is below zero.  This should never happen but happens in cases where
                //the data cannot be correctly 4 parameter fit.  For example 0.2, 0.5, 0.9, 0.5, 0.2  The 5th
                //value goes below zero because the curve is dropping away from the expected 4 parameter fit.
                else
                {
                    dataWeighted.Add(0);
                }
            }

            return dataWeighted.ToArray();
        }

        /// <summary>
        /// Both fit types get the same starting values: index 0 is the lowest Y raised to 0 if
        /// negative, index 2 is half the X span, and index 3 is the highest Y. FivePL adds a fifth
        /// entry of 1.0. An empty x or y throws when element 0 is read.
        /// </summary>
        public static double[] EstimateInitialParams(CurveFitEnum curveFit, double[] x, double[] y)
        {
            double lower, upper, minX, maxX;  // Lower, Upper, MinX, MaxX

            switch (curveFit)
            {
                case (CurveFitEnum.FourPL):
                    var initialParams4PL = new double[] { 1.0, 1.0, 1.0, 1.0 };  

                    lower = y.OrderBy(i => i).ToList()[0];
                    upper = y.OrderByDescending(i => i).ToList()[0];
                    minX = x.OrderBy(i => i).ToList()[0];
                    maxX = x.OrderByDescending(i => i).ToList()[0];

                    if (lower < 0)
                    {
                        lower = 0;
                    }

                    initialParams4PL[0] = lower;                    // Lower
                    initialParams4PL[2] = (maxX - minX) / 2;        // EC50
                    initialParams4PL[3] = upper;                    // Upper            

                    return initialParams4PL;

                case (CurveFitEnum.FivePL):
                    var initialParams5PL = new double[] { 1.0, 1.0, 1.0, 1.0, 1.0 };

                    lower = y.OrderBy(i => i).ToList()[0];
                    upper = y.OrderByDescending(i => i).ToList()[0];
                    minX = x.OrderBy(i => i).ToList()[0];
                    maxX = x.OrderByDescending(i => i).ToList()[0];

                    if (lower < 0)
                    {
                        lower = 0;
                    }

                    initialParams5PL[0] = lower;                    // Lower
                    initialParams5PL[2] = (maxX - minX) / 2;        // EC50
                    initialParams5PL[3] = upper;                    // Upper            

                    return initialParams5PL;
            }

            // Reached only for a fit type other than FourPL or FivePL.
            throw new Exception("Estimate Initial Params failed, unknown fit type selected.  4 or 5 parameter sigmoid only.");
        }
	}
}
