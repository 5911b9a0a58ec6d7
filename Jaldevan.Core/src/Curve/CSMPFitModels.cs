/*
 * Computes weighted residuals of a 4- or 5-parameter logistic curve for a least-squares fitter.
 * From the parameters p and the data held in a CustomUserVariable, it fills dy with (y minus
 * model) times the square root of |Ey|.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.ComponentModel.DataAnnotations;

namespace Jaldevan.Core.Curve
{

	/// <summary>Sigmoidal - fitting functions used by MPFit.</summary>
	[Serializable]
	[ComVisible(false)]
	public static class CSMPFitModels
	{

		/// <summary>Sigmoidal function.</summary>
		public static int SigmoidFunc(double[] p, double[] dy, IList<double>[] dvec, object vars)
		{
			// vars must be a CustomUserVariable whose X, Y and Ey arrays are at least as long as
			// dy, since the loops index all three by dy's positions.
			CustomUserVariable u = (CustomUserVariable)vars;
			int i;

			double[] xval = u.X;
			double[] yval = u.Y;
			double[] eTn = u.Ey;
			if (p.Length == 5)
			{
				double a = p[0];
				double b = p[1];
				double c = p[2];
				double d = p[3];
				double g = p[4];

				/* Y =  yMin + (yMax - (yMin)) / (1.0 + ((x / EC50)^slope))^ asymmetry */
				for (i = 0; i < dy.Length; i++)
				{
					// Five parameters add the exponent g, so at x = c the model is d + (a - d) /
					// 2^g.
					dy[i] = (yval[i] - (d + ((a - d) / (Math.Pow((1.0 + Math.Pow(xval[i] / c, b)), g))))) * Math.Sqrt(Math.Abs(eTn[i]));
				}
			}
			else if (p.Length == 4)
			{
				double a = p[0];
				double b = p[1];
				double c = p[2];
				double d = p[3];

				/* Y =  yMin + (yMax - (yMin)) / (1.0 + ((x / EC50)^slope)) */
				for (i = 0; i < dy.Length; i++)
				{
					// With four parameters at x = c, (x/c)^b is 1, so the model is d + (a - d) /
					// 2, the midpoint between a and d.
					dy[i] = (yval[i] - (d + ((a - d) / (1.0 + Math.Pow(xval[i] / c, b))))) * Math.Sqrt(Math.Abs(eTn[i]));
				}
			}
			else
				throw new ArgumentException("Sigmoid Funcion only accepts 4 or 5 parameters");

			// Always returns 0, because the results are passed back through dy.
			return 0;
		}

	}
}
