// Stand-in for the outside MPFit library, which no package registry serves. A small
// Levenberg-Marquardt least-squares solver with the members Jaldevan.Core calls.
using System;
using System.Collections.Generic;

namespace MPFitLib
{
    /// <summary>Fills dy with the residuals at parameters p; returns 0 when it succeeds.</summary>
    public delegate int mp_func(double[] p, double[] dy, IList<double>[] dvec, object prv);

    /// <summary>Per-parameter settings; the solver leaves every parameter free.</summary>
    public class mp_par
    {
    }

    /// <summary>Solver settings; a null configuration uses these defaults.</summary>
    public class mp_config
    {
        public int MaxIterations = 200;

        /// <summary>The fit stops once an accepted step lowers chi-square by no more than this.</summary>
        public double MinDeltaChi2 = 1E-30;
    }

    /// <summary>Result block of one solve; the callers read the fit from xall, not from here.</summary>
    public class mp_result
    {
        public mp_result(int npar)
        {
        }
    }

    public static class MPFit
    {
        /// <summary>
        /// Minimises the sum of squares of the m residuals that func returns, starting from xall
        /// and overwriting it with the best parameters found. Returns 1 when converged, 2 when
        /// the iteration limit was reached, and a negative number when no fit was possible.
        /// </summary>
        public static int Solve(mp_func func, int m, int npar, double[] xall, mp_par[] pars, mp_config config, object prv, ref mp_result result)
        {
            if (func == null || xall == null || npar < 1 || xall.Length < npar || m < npar)
            {
                return -1;
            }

            config = config ?? new mp_config();
            var x = new double[npar];
            Array.Copy(xall, x, npar);
            var f = new double[m];
            var chi2 = Evaluate(func, x, f, prv);
            if (double.IsNaN(chi2) || double.IsInfinity(chi2))
            {
                return -2;
            }

            var jacobian = new double[m, npar];
            var trial = new double[npar];
            var fTrial = new double[m];
            var lambda = 1E-3;
            var status = 2;

            for (var iteration = 0; iteration < config.MaxIterations && status == 2; iteration++)
            {
                if (chi2 == 0)
                {
                    status = 1;
                    break;
                }

                // Forward-difference Jacobian of the residuals.
                for (var j = 0; j < npar; j++)
                {
                    var h = 1.49E-8 * Math.Max(Math.Abs(x[j]), 1E-8);
                    Array.Copy(x, trial, npar);
                    trial[j] += h;
                    Evaluate(func, trial, fTrial, prv);
                    for (var i = 0; i < m; i++)
                    {
                        jacobian[i, j] = (fTrial[i] - f[i]) / h;
                    }
                }

                // Normal equations: (J'J + lambda diag(J'J)) delta = -J'f
                var alpha = new double[npar, npar];
                var beta = new double[npar];
                for (var j = 0; j < npar; j++)
                {
                    for (var i = 0; i < m; i++)
                    {
                        beta[j] -= jacobian[i, j] * f[i];
                        for (var k = 0; k <= j; k++)
                        {
                            alpha[j, k] += jacobian[i, j] * jacobian[i, k];
                        }
                    }
                    for (var k = 0; k < j; k++)
                    {
                        alpha[k, j] = alpha[j, k];
                    }
                }

                var improved = false;
                while (!improved && lambda < 1E16)
                {
                    var a = (double[,])alpha.Clone();
                    for (var j = 0; j < npar; j++)
                    {
                        a[j, j] += lambda * Math.Max(alpha[j, j], 1E-12);
                    }

                    var delta = SolveLinear(a, (double[])beta.Clone());
                    if (delta != null)
                    {
                        for (var j = 0; j < npar; j++)
                        {
                            trial[j] = x[j] + delta[j];
                        }

                        var chi2Trial = Evaluate(func, trial, fTrial, prv);
                        if (chi2Trial < chi2)
                        {
                            var stepSmall = true;
                            for (var j = 0; j < npar; j++)
                            {
                                stepSmall &= Math.Abs(delta[j]) <= 1E-12 * (Math.Abs(x[j]) + 1E-12);
                            }

                            if (chi2 - chi2Trial <= config.MinDeltaChi2 || stepSmall)
                            {
                                status = 1;
                            }

                            Array.Copy(trial, x, npar);
                            Array.Copy(fTrial, f, m);
                            chi2 = chi2Trial;
                            lambda = Math.Max(lambda / 10, 1E-12);
                            improved = true;
                            continue;
                        }
                    }

                    lambda *= 10;
                }

                // No step lowers chi-square any more: x is at a minimum.
                if (!improved)
                {
                    status = 1;
                }
            }

            Array.Copy(x, xall, npar);
            return status;
        }

        private static double Evaluate(mp_func func, double[] p, double[] dy, object prv)
        {
            if (func(p, dy, null, prv) != 0)
            {
                return double.NaN;
            }

            var sum = 0.0;
            foreach (var d in dy)
            {
                sum += d * d;
            }

            // Any NaN residual makes the sum NaN, which no comparison accepts.
            return double.IsNaN(sum) ? double.PositiveInfinity : sum;
        }

        /// <summary>Gaussian elimination with partial pivoting; null when a is singular.</summary>
        private static double[] SolveLinear(double[,] a, double[] b)
        {
            var n = b.Length;
            for (var col = 0; col < n; col++)
            {
                var pivot = col;
                for (var row = col + 1; row < n; row++)
                {
                    if (Math.Abs(a[row, col]) > Math.Abs(a[pivot, col]))
                    {
                        pivot = row;
                    }
                }

                if (a[pivot, col] == 0 || double.IsNaN(a[pivot, col]))
                {
                    return null;
                }

                for (var k = 0; k < n; k++)
                {
                    (a[col, k], a[pivot, k]) = (a[pivot, k], a[col, k]);
                }
                (b[col], b[pivot]) = (b[pivot], b[col]);

                for (var row = col + 1; row < n; row++)
                {
                    var factor = a[row, col] / a[col, col];
                    for (var k = col; k < n; k++)
                    {
                        a[row, k] -= factor * a[col, k];
                    }
                    b[row] -= factor * b[col];
                }
            }

            var x = new double[n];
            for (var row = n - 1; row >= 0; row--)
            {
                var sum = b[row];
                for (var k = row + 1; k < n; k++)
                {
                    sum -= a[row, k] * x[k];
                }
                x[row] = sum / a[row, row];
            }

            return x;
        }
    }
}
