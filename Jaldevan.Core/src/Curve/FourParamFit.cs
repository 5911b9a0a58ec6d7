using System;
using System.Collections.Generic;
using System.Linq;
using Jaldevan.Core.Curve.Matrix;

namespace Jaldevan.Core.Curve
{
    /// <summary>
    /// Fits a four-parameter logistic curve. Set X and Y, then call RunFourP, then read
    /// Coefficients, BestFit and Weights. Those three stay null until a run has finished.
    /// </summary>
    public class FourParamFit
    {   
        //Results to return 
        private double[] mCoeffs;
        private double[] mBestFit;
        private double[] mWeights;

        private double[] mX;
        private double[] mY;

        //Curve fit results
        public double[] Coefficients {
            get {
                return mCoeffs;
            }
            set {
            }
        } 

        public double[] BestFit {
            get {
                return mBestFit;
            }
            set {
            }
        }

        public double[] Weights {
            get {
                return mWeights;
            }
            set {
            }
        }

        public double[] X {
			get {
				return mX;
			}
			set {
				mX = value;
			}
		}

		public double[] Y {
			get {
				return mY;
			}
			set {
				mY = value;
			}
		}

        //Constructor
        public FourParamFit()
        {      
            mCoeffs = null;  
            BestFit = null;  
            Weights = null;  
            mX = null;
            mY = null;
        }

        /// <summary>
        /// When no weighting is passed, the weighting is 1/y². Throws if X or Y is null or if
        /// either one has fewer than four values.
        /// </summary>
        public void RunFourP(CurveWeightingEnum curveWeighting = CurveWeightingEnum.OneOverYSquared) {
            if (mX == null || mY == null) {
                throw new ArgumentNullException("x and/or y", "FitDoseCurve5P: x and y must not be null");
            } else if (mX.Length < 4 || mY.Length < 4) {
                throw new ArgumentException("FitDoseCurve4P: x and y must be at least length 4", "x and/or y");
            }
   
            //Guess initial values            
            double[] initialGuesses = EstimateInitialParams4P(this.mX, this.mY);

            // There is one weight per Y value, in the same order, so weight i goes with point
            // (X[i], Y[i]) in the fit.
            mWeights = GetWeights(mY, curveWeighting);
                                
            //The function we are going to fit to the data
            LMAFunction function = new FourParamFunction();
            
            //Fit it...
            double[][] xy = new double[2][];
			xy[0] = this.mX;
			xy[1] = this.mY;
			// xy holds the mX and mY arrays themselves, not copies. The 4x4 matrix matches the
			// four starting values from EstimateInitialParams4P.
			LMA lma = new LMA(function, initialGuesses, xy, mWeights, new GeneralMatrix(4,4), (double) 1E-30, 25);

			//Run the fit...
            lma.Fit();

            //Put the 4 results to CurveFit class
            mCoeffs = lma.Parameters;

            //Build arrays for best fit line output
            mBestFit = function.GenerateData(mCoeffs, mX)[1];            
        }

        /// <summary>
        /// For y = 4, 1/y² gives 0.0625, 1/y gives 0.25 and None gives 1. A value of zero or below
        /// gets weight 0. An unknown weighting throws only when some value is above zero.
        /// </summary>
        private double[] GetWeights(double[] data, CurveWeightingEnum curveWeighting)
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
        /// Index 0 is the lowest Y, raised to 0 if negative. Index 2 is half the X span. Index 3 is
        /// the highest Y. Index 1 stays 1.0. For x 0.1..100 and y -0.02..2.5 this gives {0, 1,
        /// 49.95, 2.5}.
        /// </summary>
        private static double[] EstimateInitialParams4P(double[] x, double[] y)
        {
            // 0: Lower, B
            // 1: Inverse Slope, alpha
            // 2: EC50
            // 3: Upper, A
            var initialParams = new double[] { 1.0, 1.0, 1.0, 1.0 };

            double lower = y.OrderBy(i => i).ToList()[0];
            double upper = y.OrderByDescending(i => i).ToList()[0];
            double minX = x.OrderBy(i => i).ToList()[0];
            double maxX = x.OrderByDescending(i => i).ToList()[0];

            if (lower < 0)
            {
                lower = 0;
            }

            initialParams[0] = lower;                    // Lower
            initialParams[2] = (maxX - minX) / 2;       // EC50
            initialParams[3] = upper;                    // Upper            

            return initialParams;
        }
    }
}
