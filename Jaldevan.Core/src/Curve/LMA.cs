using System;
using System.Collections.Generic;
using Jaldevan.Core.Curve.Matrix;
using MPFitLib;

namespace Jaldevan.Core.Curve
{
    /// <summary>
    /// Levenberg-Marquardt fit of an LMAFunction to weighted (x, y) data: minimises
    /// sum(weight * (y - GetY(x))^2) from the initial parameters. The iteration is MPFit's, which
    /// keeps its own normal-equation matrix, so alpha is not filled.
    /// </summary>
    public class LMA
    {
        private readonly ILMAFunction _function;
        private readonly double[][] _xy;
        private readonly double[] _weights;
        private readonly double _minDeltaChi2;
        private readonly int _maxIterations;

        public LMA(LMAFunction function, double[] parameters, double[][] xy, double[] weights, GeneralMatrix alpha, double minDeltaChi2, int maxIterations)
        {
            _function = function;
            Parameters = (double[])parameters.Clone();
            _xy = xy;
            _weights = weights;
            _minDeltaChi2 = minDeltaChi2;
            _maxIterations = maxIterations;
        }

        /// <summary>The initial parameters, and the fitted ones after Fit.</summary>
        public double[] Parameters { get; private set; }

        public void Fit()
        {
            var config = new mp_config { MaxIterations = _maxIterations, MinDeltaChi2 = _minDeltaChi2 };
            var pars = new mp_par[Parameters.Length];
            var result = new mp_result(Parameters.Length);
            MPFit.Solve(WeightedResiduals, _xy[0].Length, Parameters.Length, Parameters, pars, config, null, ref result);
        }

        private int WeightedResiduals(double[] p, double[] dy, IList<double>[] dvec, object prv)
        {
            for (var i = 0; i < dy.Length; i++)
            {
                dy[i] = Math.Sqrt(_weights[i]) * (_xy[1][i] - _function.GetY(_xy[0][i], p));
            }

            return 0;
        }
    }
}
