/*
 * Turns a list of analyte points and a fitted curve into the chart's series collections. Setting
 * Points or Curve hooks that object's change events and calls RefreshSeries. RefreshSeries
 * rebuilds five point series through CreateSeries and samples the curve into a line between the
 * smallest and largest positive expected standard concentration. The rebuilt collections replace
 * the old ones and are announced by name, so the chart binds to new instances after every rebuild.
 * Of the display flags, only LogarithmicXAxis triggers a rebuild; the titles and the other flags
 * are only stored and announced.
 */
using DevExpress.Xpf.Charts;
using Jaldevan.Core.Curve;
using Obnodex.Core.DataClasses;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace Obnodex.Curve.ViewModels
{
    /// <summary>
    /// Chart data of one analyte and assay set: the fitted line, the expected and observed
    /// standards and controls and the unknowns, each point's Tag the AnalytePoint it shows. Every
    /// series is rebuilt when the points, the curve or a display flag changes.
    /// </summary>
    public class CurveViewModel : ViewModelBase
    {
        #region Backing Values
        private ObservableCollection<AnalytePoint> _points;
        private CurveModel _curve;
        private string _graphTitle;
        private string _graphSubTitle;
        private bool _logarithmicXAxis = true;
        private bool _logarithmicYAxis;
        private bool _showUnknowns = true;
        private bool _showObservedControls = true;
        private bool _showExpectedControls = true;
        private bool _showExpectedStandards = true;
        private bool _showObservedStandards = true;
        #endregion Backing Values

        #region Properties
        public ObservableCollection<AnalytePoint> Points
        {
            get => _points;
            set
            {
                if (_points != value)
                {
                    // The handler is taken off the outgoing collection first, so a replaced
                    // collection stops rebuilding this chart. No CollectionChanged handler is
                    // attached, so adding or removing items does not call RefreshSeries from here;
                    // assigning a new collection does.
                    if (_points is FullyObservableCollection<AnalytePoint> oldPoints)
                        oldPoints.ItemPropertyChanged -= Points_ItemPropertyChanged;
                    _points = value;
                    // Only a FullyObservableCollection reports changes of its points, such as a
                    // refit's new concentrations or a point being excluded.
                    if (_points is FullyObservableCollection<AnalytePoint> newPoints)
                        newPoints.ItemPropertyChanged += Points_ItemPropertyChanged;
                    // The name is passed as a literal rather than through CallerMemberName, so
                    // renaming the property means changing this string too, or bindings stop
                    // updating; the same holds for every notice in these classes.
                    NotifyOnPropertyChanged("Points");
                    // This also runs when the value is null; RefreshSeries then works on an empty
                    // list, giving five empty series and no line.
                    RefreshSeries();
                }
            }
        }

        public CurveModel Curve
        {
            get => _curve;
            set
            {
                if (_curve != value)
                {
                    // Unsubscribing from the previous curve before the swap keeps a discarded
                    // CurveModel from triggering rebuilds. Null is accepted and leaves no line,
                    // because RefreshSeries needs coefficients.
                    if (_curve != null)
                        _curve.PropertyChanged -= Curve_PropertyChanged;
                    _curve = value;
                    if (_curve != null)
                        _curve.PropertyChanged += Curve_PropertyChanged;
                    NotifyOnPropertyChanged("Curve");
                    RefreshSeries();
                }
            }
        }

        public string GraphTitle
        {
            get => _graphTitle;
            set
            {
                if (_graphTitle != value)
                {
                    _graphTitle = value;
                    NotifyOnPropertyChanged("GraphTitle");
                }
            }
        }

        public string GraphSubTitle
        {
            get => _graphSubTitle;
            set
            {
                if (_graphSubTitle != value)
                {
                    _graphSubTitle = value;
                    NotifyOnPropertyChanged("GraphSubTitle");
                }
            }
        }

        public bool LogarithmicXAxis
        {
            get => _logarithmicXAxis;
            set
            {
                if (_logarithmicXAxis != value)
                {
                    _logarithmicXAxis = value;
                    NotifyOnPropertyChanged("LogarithmicXAxis");
                    // This is the only flag that rebuilds, because it decides which of
                    // CurveLineLogPoints and CurveLineLinearPoints gets the line.
                    RefreshSeries();
                }
            }
        }

        public bool LogarithmicYAxis
        {
            get => _logarithmicYAxis;
            set
            {
                if (_logarithmicYAxis != value)
                {
                    _logarithmicYAxis = value;
                    // This flag and the Show flags below only raise PropertyChanged; no series is
                    // rebuilt or filtered by them here.
                    NotifyOnPropertyChanged("LogarithmicYAxis");
                }
            }
        }

        public bool ShowUnknowns
        {
            get => _showUnknowns;
            set
            {
                if (_showUnknowns != value)
                {
                    _showUnknowns = value;
                    NotifyOnPropertyChanged("ShowUnknowns");
                }
            }
        }

        public bool ShowObservedControls
        {
            get => _showObservedControls;
            set
            {
                if (_showObservedControls != value)
                {
                    _showObservedControls = value;
                    NotifyOnPropertyChanged("ShowObservedControls");
                }
            }
        }

        public bool ShowExpectedControls
        {
            get => _showExpectedControls;
            set
            {
                if (_showExpectedControls != value)
                {
                    _showExpectedControls = value;
                    NotifyOnPropertyChanged("ShowExpectedControls");
                }
            }
        }

        public bool ShowExpectedStandards
        {
            get => _showExpectedStandards;
            set
            {
                if (_showExpectedStandards != value)
                {
                    _showExpectedStandards = value;
                    NotifyOnPropertyChanged("ShowExpectedStandards");
                }
            }
        }

        public bool ShowObservedStandards
        {
            get => _showObservedStandards;
            set
            {
                if (_showObservedStandards != value)
                {
                    _showObservedStandards = value;
                    NotifyOnPropertyChanged("ShowObservedStandards");
                }
            }
        }

        /// <summary>The fitted line while the X axis is logarithmic, otherwise null.</summary>
        public SeriesPointCollection CurveLineLogPoints { get; private set; }

        /// <summary>The fitted line while the X axis is linear, otherwise null.</summary>
        public SeriesPointCollection CurveLineLinearPoints { get; private set; }

        /// <summary>
        /// Set only by RefreshSeries; its X values also decide the span of the fitted line.
        /// </summary>
        public SeriesPointCollection ExpectedStandardPoints { get; private set; }

        public SeriesPointCollection ObservedStandardPoints { get; private set; }

        public SeriesPointCollection UnknownPoints { get; private set; }

        public SeriesPointCollection ExpectedControlPoints { get; private set; }

        public SeriesPointCollection ObservedControlPoints { get; private set; }
        #endregion Properties

        public event Action CopyChartImageToClipboardRequested;

        /// <summary>
        /// The event carries no arguments; with no subscriber the call does nothing.
        /// </summary>
        public void CopyChartImageToClipboard()
        {
            CopyChartImageToClipboardRequested?.Invoke();
        }

        /// <summary>
        /// Any item property change, whatever its name, rebuilds every series and the line.
        /// </summary>
        private void Points_ItemPropertyChanged(object sender, ItemPropertyChangedEventArgs e)
        {
            RefreshSeries();
        }

        /// <summary>
        /// Every curve property change triggers a full rebuild, not only a change of Coefficients.
        /// </summary>
        private void Curve_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            RefreshSeries();
        }

        /// <summary>
        /// Expected series plot against the expected concentration, observed ones against the
        /// back-fitted concentration, all at their net MFI; points missing either value are left
        /// out. The line spans the expected concentrations of the standards.
        /// </summary>
        private void RefreshSeries()
        {
            // ToList takes a snapshot, so all five series are built from the same set of points; a
            // null collection becomes an empty list.
            var points = _points?.ToList() ?? new System.Collections.Generic.List<AnalytePoint>();
            ExpectedStandardPoints = CreateSeries(points, SampleUseEnum.Standard, true);
            ObservedStandardPoints = CreateSeries(points, SampleUseEnum.Standard, false);
            UnknownPoints = CreateSeries(points, SampleUseEnum.Unknown, false);
            ExpectedControlPoints = CreateSeries(points, SampleUseEnum.Control, true);
            ObservedControlPoints = CreateSeries(points, SampleUseEnum.Control, false);

            SeriesPointCollection line = null;
            // Only positive expected standard concentrations bound the line. For example,
            // standards at 0, 1.5, 6 and 25 give a span of 1.5 to 25, because the 0 is dropped.
            var standards = ExpectedStandardPoints.Select(p => p.NumericalArgument).Where(x => x > 0).ToList();
            // The line needs coefficients and at least two distinct positive standards. With one
            // standard, or all standards at one concentration, line stays null and both curve line
            // properties end up null.
            if (_curve?.Coefficients != null && standards.Count > 1 && standards.Min() < standards.Max())
            {
                // 100 x values are requested between the smallest and the largest standard, and
                // the curve's coefficients give their y values on the next line.
                double[] x = CurveOps.CreateXAxisLogBasedPlotValues(standards.Min(), standards.Max(), 100);
                double[] y = CurveOps.CreateYAxisPlotValuesFrom4pOr5P(x, _curve.Coefficients);
                line = new SeriesPointCollection();
                // The loop stops at the shorter of the two arrays and adds nothing if y is null.
                // NaN or infinite y values are skipped, so the line can hold fewer than 100
                // points.
                for (int i = 0; i < x.Length && y != null && i < y.Length; i++)
                {
                    if (!double.IsNaN(y[i]) && !double.IsInfinity(y[i]))
                        line.Add(new SeriesPoint(x[i], y[i]));
                }
            }
            // The same line goes to exactly one of the two properties and the other is set to
            // null, so the log and linear line series never both hold points.
            CurveLineLogPoints = _logarithmicXAxis ? line : null;
            CurveLineLinearPoints = _logarithmicXAxis ? null : line;

            // All seven properties are announced even when their content is unchanged, because
            // each now refers to a newly built collection.
            NotifyOnPropertyChanged("CurveLineLogPoints");
            NotifyOnPropertyChanged("CurveLineLinearPoints");
            NotifyOnPropertyChanged("ExpectedStandardPoints");
            NotifyOnPropertyChanged("ObservedStandardPoints");
            NotifyOnPropertyChanged("UnknownPoints");
            NotifyOnPropertyChanged("ExpectedControlPoints");
            NotifyOnPropertyChanged("ObservedControlPoints");
        }

        private static SeriesPointCollection CreateSeries(System.Collections.Generic.List<AnalytePoint> points, SampleUseEnum sampleUse, bool expected)
        {
            var series = new SeriesPointCollection();
            // Points of any other SampleUse are skipped, and the series keeps the list's order.
            foreach (AnalytePoint point in points.Where(p => p.SampleUse == sampleUse))
            {
                // Example: a control with ExpectedConcentration 10, no back-fit concentration and
                // NetMfi 500 lands at (10, 500) in the expected control series and is missing from
                // the observed one.
                double? x = expected ? point.ExpectedConcentration : point.BackfitConcentration;
                // A point without NetMfi is left out of every series, whatever its concentrations.
                if (x.HasValue && point.NetMfi.HasValue)
                    series.Add(new SeriesPoint(x.Value, point.NetMfi.Value) { Tag = point });
            }
            return series;
        }
    }
}
