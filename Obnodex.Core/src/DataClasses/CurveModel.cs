/*
 * Holds one curve's fit settings and results as change-notifying properties, and computes the
 * results from an analyte's points. CalculateCurve has to run before CalculateLoq, because the
 * limits are read off Coefficients; with no coefficients both limits are cleared to null. Both
 * methods work on the same set of standards. With updatePoints they write to every single-well
 * point: CalculateCurve sets its backfit concentration, and CalculateLoq then uses that value to
 * set its Low or High status. Each setter raises its notification only when the new value differs
 * from the stored one.
 */
using System.Collections.ObjectModel;
using System.Linq;
using Jaldevan.Core.Curve;

namespace Obnodex.Core.DataClasses
{
    /// <summary>
    /// The standard curve of one analyte's assay set: its fit settings, and the coefficients,
    /// r-squared and quantitation limits calculated from the included standards.
    /// </summary>
    public class CurveModel : ViewModelBase
    {
        private string _assaySet;
        private CurveFitEnum _curveFit;
        private CurveWeightingEnum _curveWeighting;
        /// <summary>
        /// Null and ConcentrationCvLimitEnum.none both switch the CV check off in CalculateLoq.
        /// </summary>
        private ConcentrationCvLimitEnum? _concentrationCvLimit;
        /// <summary>
        /// Null and RecoveryRangeEnum.None both switch the recovery check off in CalculateLoq.
        /// </summary>
        private RecoveryRangeEnum? _recoveryRange;
        private string _units;
        private double? _lloq;
        private double? _uloq;
        private double? _rSquared;
        /// <summary>
        /// Null while no curve has been set, and CalculateLoq then leaves LLOQ and ULOQ null.
        /// </summary>
        private double[] _coefficients;

        public string AssaySet
        {
            get { return _assaySet; }
            set
            {
                if (_assaySet != value)
                {
                    _assaySet = value;
                    NotifyOnPropertyChanged("AssaySet");
                }
            }
        }

        public CurveFitEnum CurveFit
        {
            get { return _curveFit; }
            set
            {
                if (_curveFit != value)
                {
                    _curveFit = value;
                    NotifyOnPropertyChanged("CurveFit");
                }
            }
        }

        public CurveWeightingEnum CurveWeighting
        {
            get { return _curveWeighting; }
            set
            {
                if (_curveWeighting != value)
                {
                    _curveWeighting = value;
                    NotifyOnPropertyChanged("CurveWeighting");
                }
            }
        }

        public ConcentrationCvLimitEnum? ConcentrationCvLimit
        {
            get { return _concentrationCvLimit; }
            set
            {
                if (_concentrationCvLimit != value)
                {
                    _concentrationCvLimit = value;
                    NotifyOnPropertyChanged("ConcentrationCvLimit");
                }
            }
        }

        public RecoveryRangeEnum? RecoveryRange
        {
            get { return _recoveryRange; }
            set
            {
                if (_recoveryRange != value)
                {
                    _recoveryRange = value;
                    NotifyOnPropertyChanged("RecoveryRange");
                }
            }
        }

        public string Units
        {
            get { return _units; }
            set
            {
                if (_units != value)
                {
                    _units = value;
                    NotifyOnPropertyChanged("Units");
                }
            }
        }

        public double? LLOQ
        {
            get { return _lloq; }
            set
            {
                if (_lloq != value)
                {
                    _lloq = value;
                    NotifyOnPropertyChanged("LLOQ");
                }
            }
        }

        public double? ULOQ
        {
            get { return _uloq; }
            set
            {
                if (_uloq != value)
                {
                    _uloq = value;
                    NotifyOnPropertyChanged("ULOQ");
                }
            }
        }

        public double? RSquared
        {
            get { return _rSquared; }
            set
            {
                if (_rSquared != value)
                {
                    _rSquared = value;
                    NotifyOnPropertyChanged("RSquared");
                }
            }
        }

        public double[] Coefficients
        {
            get { return _coefficients; }
            set
            {
                // Compares array references, so editing an element in place notifies nobody, while
                // a new array with equal values still notifies.
                if (_coefficients != value)
                {
                    _coefficients = value;
                    NotifyOnPropertyChanged("Coefficients");
                }
            }
        }

        /// <summary>
        /// Fits the curve to the included standards (x = expected concentration, y = net MFI). With
        /// updatePoints every single-well point gets its backfit concentration from the new curve.
        /// </summary>
        public void CalculateCurve(ObservableCollection<AnalytePoint> points, bool updatePoints)
        {
            var standards = IncludedStandards(points);
            // The fit sorts the arrays it is given, so it works on copies.
            var x = standards.Select(p => p.ExpectedConcentration.Value).ToArray();
            // These Value reads cannot fail, because IncludedStandards keeps only points whose
            // expected concentration and net MFI are both set.
            var y = standards.Select(p => p.NetMfi.Value).ToArray();

            // RSquared comes from the same fit call, so it always matches the Coefficients just
            // assigned.
            Coefficients = CurveFitting.CSMPFitLevMar(CurveFit, x, y, CurveWeighting, out var rSquared);
            RSquared = rSquared;

            if (updatePoints)
            {
                // Every single-well point gets a backfit, including blanks and excluded standards;
                // only aggregate points are skipped.
                foreach (var point in points.Where(p => !p.IsAggregate))
                {
                    // Only FivePL takes the five-parameter inverse; FourPL and NotSet both go
                    // through the four-parameter one.
                    point.BackfitConcentration = CurveFit == CurveFitEnum.FivePL
                        ? CurveFitting.GetConcentration5P(Coefficients, point.NetMfi, 1)
                        : CurveFitting.GetConcentration4P(Coefficients, point.NetMfi, 1);
                }
            }
        }

        /// <summary>
        /// Sets LLOQ and ULOQ: the widest run of standard levels whose replicates meet the
        /// concentration CV limit and the recovery range. With updatePoints each single-well point
        /// below the LLOQ is marked "Low" and each above the ULOQ "High".
        /// </summary>
        public void CalculateLoq(ObservableCollection<AnalytePoint> points, bool updatePoints)
        {
            double? lloq = null;
            double? uloq = null;
            // Without coefficients the limits stay null but are still assigned below, so limits
            // left from an earlier curve are cleared.
            if (Coefficients != null)
            {
                var standards = IncludedStandards(points);
                // A switched-off check is passed as false together with an infinite limit instead
                // of a real percent.
                CurveOps.GetLimits(Coefficients,
                    standards.Select(p => p.ExpectedConcentration).ToArray(),
                    standards.Select(p => p.NetMfi).ToArray(),
                    ConcentrationCvLimit.HasValue && ConcentrationCvLimit != ConcentrationCvLimitEnum.none, ConcentrationCvLimit?.ToLimitPercent() ?? double.PositiveInfinity,
                    RecoveryRange.HasValue && RecoveryRange != RecoveryRangeEnum.None, RecoveryRange?.ToTolerancePercent() ?? double.PositiveInfinity,
                    true, true, false, out lloq, out uloq);
            }
            LLOQ = lloq;
            ULOQ = uloq;

            if (updatePoints)
            {
                foreach (var point in points.Where(p => !p.IsAggregate))
                {
                    // The status starts from null on every pass, so a point that is now inside the
                    // limits loses an earlier Low or High.
                    string status = null;
                    // Blanks and points without a backfit never get a status.
                    if (point.SampleUse != SampleUseEnum.Blank && point.BackfitConcentration != null)
                    {
                        // Both comparisons are strict, and a null limit leaves that side open.
                        // Example: with LLOQ 2 and ULOQ 500, backfits of 1.5, 2 and 600 give Low,
                        // null and High.
                        if (LLOQ != null && point.BackfitConcentration < LLOQ)
                            status = "Low";
                        else if (ULOQ != null && point.BackfitConcentration > ULOQ)
                            status = "High";
                    }
                    point.ConcentrationStatus = status;
                }
            }
        }

        /// <summary>
        /// The one definition of a usable standard, shared by the fit and the limits, so both see
        /// the same points for the same collection.
        /// </summary>
        private static AnalytePoint[] IncludedStandards(ObservableCollection<AnalytePoint> points)
        {
            return points.Where(p => !p.IsAggregate && p.SampleUse == SampleUseEnum.Standard && p.Included == true
                                     && p.ExpectedConcentration != null && p.NetMfi != null).ToArray();
        }
    }
}
