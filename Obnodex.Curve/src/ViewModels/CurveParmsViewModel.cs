/*
 * Mirrors the fit results of one curve model into nullable, change-notifying properties that a
 * view can bind to. When a curve is assigned, the view model detaches from the previous curve,
 * copies every mirrored value from the new one, and then listens to its PropertyChanged events. A
 * single handler serves both the initial copy and later live updates. It also unpacks the
 * coefficient array into separate A, B, C, D and G properties according to the curve's fit type.
 */
using Jaldevan.Core.Curve;
using Obnodex.Core.DataClasses;
using System;

namespace Obnodex.Curve.ViewModels
{
    public class CurveParmsViewModel : ViewModelBase
    {
        public CurveParmsViewModel()
        {

        }

        /// <summary>
        /// These fields cache the last values copied from the curve; null means there is no curve
        /// or no usable value.
        /// </summary>
        private double? _lloq;
        private double? _uloq;
        private double? _rSquared;
        private CurveModel _curve;
        private double? _coeffA;
        private double? _coeffB;
        private double? _coeffC;
        private double? _coeffD;
        private double? _coeffG;
        private string _units;

        public double? LLOQ
        {
            get => _lloq;
            set
            {
                // Each setter raises a notification only when the value actually changes, so
                // re-syncing identical values is silent. Lifted nullable comparison treats null as
                // equal to null.
                if (_lloq != value)
                {
                    _lloq = value;
                    NotifyOnPropertyChanged(nameof(LLOQ));
                }
            }
        }

        public double? ULOQ
        {
            get => _uloq;
            set
            {
                if (_uloq != value)
                {
                    _uloq = value;
                    NotifyOnPropertyChanged(nameof(ULOQ));
                }
            }
        }

        public double? RSquared
        {
            get => _rSquared;
            set
            {
                if (_rSquared != value)
                {
                    _rSquared = value;
                    NotifyOnPropertyChanged(nameof(RSquared));
                }
            }
        }

        public double? CoeffA
        {
            get => _coeffA;
            set
            {
                if (_coeffA != value)
                {
                    _coeffA = value;
                    NotifyOnPropertyChanged(nameof(CoeffA));
                }
            }
        }

        public double? CoeffB
        {
            get => _coeffB;
            set
            {
                if (_coeffB != value)
                {
                    _coeffB = value;
                    NotifyOnPropertyChanged(nameof(CoeffB));
                }
            }
        }

        public double? CoeffC
        {
            get => _coeffC;
            set
            {
                if (_coeffC != value)
                {
                    _coeffC = value;
                    NotifyOnPropertyChanged(nameof(CoeffC));
                }
            }
        }

        public double? CoeffD
        {
            get => _coeffD;
            set
            {
                if (_coeffD != value)
                {
                    _coeffD = value;
                    NotifyOnPropertyChanged(nameof(CoeffD));
                }
            }
        }

        public double? CoeffG
        {
            get => _coeffG;
            set
            {
                if (_coeffG != value)
                {
                    _coeffG = value;
                    NotifyOnPropertyChanged(nameof(CoeffG));
                }
            }
        }
        public string Units
        {
            get => _units;
            set
            {
                // String inequality here compares contents, not references.
                if (_units != value)
                {
                    _units = value;
                    NotifyOnPropertyChanged(nameof(Units));
                }
            }
        }

        public CurveModel Curve
        {
            get => _curve;
            set
            {
                // Steps run in a set order: detach the old curve, store the new one, copy its
                // values, then attach to it.
                if (_curve != value)
                {
                    // Detaching first stops the replaced curve's later changes from overwriting
                    // values that belong to the new curve.
                    if (_curve != null)
                        _curve.PropertyChanged -= _curve_PropertyChanged;

                    _curve = value;

                    // The values are copied before subscribing. When the new value is null, every
                    // mirrored property is reset to null through the null-conditional reads in the
                    // handler.
                    InitializeCurve(_curve);

                    if (_curve != null)
                        _curve.PropertyChanged += _curve_PropertyChanged;

                    NotifyOnPropertyChanged(nameof(Curve));
                }
            }
        }

        /// <summary>
        /// Replays one synthetic change event for each mirrored property, so the first sync goes
        /// through exactly the same path as live updates. The handler reads _curve rather than the
        /// argument.
        /// </summary>
        private void InitializeCurve(CurveModel curve)
        {
            _curve_PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(CurveModel.LLOQ)));
            _curve_PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(CurveModel.ULOQ)));
            _curve_PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(CurveModel.RSquared)));
            _curve_PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(CurveModel.Coefficients)));
            _curve_PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(CurveModel.Units)));
        }

        /// <summary>
        /// Dispatches on the changed property name. Names not matched here, including CurveFit on
        /// its own, cause no update.
        /// </summary>
        private void _curve_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(CurveModel.LLOQ))
            {
                LLOQ = _curve?.LLOQ;
            }
            else if (e.PropertyName == nameof(CurveModel.ULOQ))
            {
                ULOQ = _curve?.ULOQ;
            }
            else if (e.PropertyName == nameof(CurveModel.RSquared))
            {
                RSquared = _curve?.RSquared;
            }
            else if (e.PropertyName == nameof(CurveModel.Coefficients))
            {
                // A usable coefficient set needs at least four entries and a fit type other than
                // NotSet. Otherwise all five coefficient properties are cleared together.
                if (_curve != null && _curve.Coefficients != null && _curve.Coefficients.Length >= 4 && _curve.CurveFit != CurveFitEnum.NotSet) //Coefficients has a valid value
                {
                    // A through D are assigned before the fit type is checked, so they keep their
                    // new values even if the G step below throws.
                    CoeffA = _curve.Coefficients[0];
                    CoeffB = _curve.Coefficients[1];
                    CoeffC = _curve.Coefficients[2];
                    CoeffD = _curve.Coefficients[3];

                    try
                    {
                        if (_curve.CurveFit == CurveFitEnum.FourPL)
                        {
                            // A four-parameter fit has no fifth coefficient, so G is cleared.
                            CoeffG = null;
                        }
                        else if (_curve.CurveFit == CurveFitEnum.FivePL)
                        {
                            // A FivePL curve with only four coefficients throws an index error
                            // here. The catch below turns that into the same ApplicationException
                            // used for an unknown fit.
                            CoeffG = _curve.Coefficients[4];
                        }
                        else
                        {
                            throw new ApplicationException("Unexpected curve fit.");
                        }
                    }
                    catch (Exception)
                    {
                        // Every failure in this block, including the explicit throw above,
                        // surfaces as one ApplicationException with the same message.
                        throw new ApplicationException("Unexpected curve fit.");
                    }
                }
                else
                {
                    CoeffA = null;
                    CoeffB = null;
                    CoeffC = null;
                    CoeffD = null;
                    CoeffG = null;
                }
            }
            else if (e.PropertyName == nameof(CurveModel.Units))
            {
                // Units follow the curve directly and become null when there is no curve.
                Units = _curve?.Units;
            }
        }
    }
}
