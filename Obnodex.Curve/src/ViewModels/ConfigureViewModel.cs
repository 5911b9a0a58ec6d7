/*
 * Holds the curve-fit settings for a set of analytes and applies them: the fit model, the
 * weighting and the recovery range, each for a single assay set. The Selected* properties edit the
 * curve of the selected analyte that matches the current assay set, then recalculate that analyte
 * at once. The AllCurves* properties hold the value shared by every counted analyte, or null when
 * they differ; setting one copies it to the matching curve of each analyte. Every curve lookup
 * keys on _selectedAssaySet, so the selected analyte's assay set also decides which curves the
 * all-curves settings touch. The two outlier commands flag analytes for outlier removal; only the
 * selected analyte is recalculated at once, and the rest keep their flags until they are next
 * calculated.
 */
using System.Linq;
using Jaldevan.Core;
using Jaldevan.Core.Curve;
using Obnodex.Core.DataClasses;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Windows.Input;

namespace Obnodex.Curve.ViewModels
{
    /// <summary>
    /// The view binds to this model. Each change to a curve setting sets a Needs* flag on the
    /// analyte, and PerformCalculations(true) runs only for the selected analyte.
    /// </summary>
    public class ConfigureViewModel : ViewModelBase
    {
        private ObservableCollection<AnalyteModel> _analytes;
        private ObservableCollection<CurveFitEnum> _curveFits;
        private ObservableCollection<CurveWeightingEnum> _curveWeightings;
        /// <summary>
        /// Null means the analytes disagree, no analyte has a counted curve, or the collection is
        /// null. It does not mean a setting has been cleared.
        /// </summary>
        private CurveFitEnum? _allCurvesCurveFit;
        private CurveWeightingEnum? _allCurvesCurveWeighting;
        private AnalyteModel _selectedAnalyte;
        private CurveFitEnum? _selectedCurveFit;
        private CurveWeightingEnum? _selectedCurveWeighting;

        private ObservableCollection<RecoveryRangeEnum> _recoveryRanges;
        private RecoveryRangeEnum? _allCurvesRecoveryRange;
        private RecoveryRangeEnum? _selectedRecoveryRange;

        /// <summary>
        /// Every CurveData lookup in this class compares CurveModel.AssaySet against this value. It
        /// starts as "1" and is replaced by the assay set of each analyte that is selected.
        /// </summary>
        private string _selectedAssaySet = "1";

        private ICommand _removeOutliersAllCurvesCommand;
        private ICommand _removeOutliersCurrentCurveCommand;

        /// <summary>
        /// The option lists are fixed here and the summary and selection values start as null.
        /// Analytes starts as an empty collection, but its CollectionChanged is not subscribed
        /// until a new collection is assigned through the Analytes setter.
        /// </summary>
        public ConfigureViewModel()
        {
            _analytes = new ObservableCollection<AnalyteModel>();
            _selectedAnalyte = null;
            _curveFits = new ObservableCollection<CurveFitEnum>();
            _curveFits.Add(CurveFitEnum.FourPL);
            _curveFits.Add(CurveFitEnum.FivePL);
            _allCurvesCurveFit = null;
            _selectedCurveFit = null;

            _curveWeightings = new ObservableCollection<CurveWeightingEnum>();
            _curveWeightings.Add(CurveWeightingEnum.None);
            _curveWeightings.Add(CurveWeightingEnum.OneOverY);
            _curveWeightings.Add(CurveWeightingEnum.OneOverYSquared);

            _allCurvesCurveWeighting = null;
            _selectedCurveWeighting = null;

            _recoveryRanges = new ObservableCollection<RecoveryRangeEnum>();
            _recoveryRanges.Add(RecoveryRangeEnum.Forty);
            _recoveryRanges.Add(RecoveryRangeEnum.Thirty);
            _recoveryRanges.Add(RecoveryRangeEnum.Twenty);
            _recoveryRanges.Add(RecoveryRangeEnum.Ten);

            _allCurvesRecoveryRange = null;
            _selectedRecoveryRange = null;

            // The handlers take the command parameter but do not use it.
            _removeOutliersAllCurvesCommand = new RelayCommand(this.RemoveOutliersAllCurves);
            _removeOutliersCurrentCurveCommand = new RelayCommand(this.RemoveOutliersCurrentCurve);
        }

        public ObservableCollection<AnalyteModel> Analytes
        {
            get => _analytes;
            set 
            {
                // The handler is moved from the old collection to the new one, so edits to a
                // replaced collection no longer refresh the summaries. The three summaries are
                // then recomputed from the new collection.
                if (value != _analytes)
                {
                    if (_analytes != null)
                    {
                        _analytes.CollectionChanged -= _analytes_CollectionChanged;
                    }

                    _analytes = value;

                    if (_analytes != null)
                    {
                        _analytes.CollectionChanged += _analytes_CollectionChanged;
                    }

                    RefreshAllCurvesCurveFit();
                    RefreshAllCurvesCurveWeighting();

                    RefreshAllCurvesRecoveryRange();

                    NotifyOnPropertyChanged("Analytes");
                }
            }
        }

        /// <summary>
        /// The option lists can be replaced whole, but nothing here checks that a curve's current
        /// value appears in them.
        /// </summary>
        public ObservableCollection<CurveFitEnum> CurveFits
        {
            get => _curveFits;
            set
            {
                if (value != _curveFits)
                {
                    _curveFits = value;

                    NotifyOnPropertyChanged("CurveFits");
                }
            }
        }

        public ObservableCollection<CurveWeightingEnum> CurveWeightings
        {
            get => _curveWeightings;
            set
            {
                if (value != _curveWeightings)
                {
                    _curveWeightings = value;

                    NotifyOnPropertyChanged("CurveWeightings");
                }
            }
        }

        public ObservableCollection<RecoveryRangeEnum> RecoveryRanges
        {
            get => _recoveryRanges;
            set
            {
                if (value != _recoveryRanges)
                {
                    _recoveryRanges = value;

                    NotifyOnPropertyChanged("RecoveryRanges");
                }
            }
        }

        /// <summary>
        /// Setting a value pushes it to every analyte's curve for the current assay set. Setting
        /// null only clears the summary and leaves every curve as it is.
        /// </summary>
        public RecoveryRangeEnum? AllCurvesRecoveryRange
        {
            get => _allCurvesRecoveryRange;
            set
            {
                if (value != _allCurvesRecoveryRange)
                {
                    _allCurvesRecoveryRange = value;

                    // Refresh methods also set this through the property. They only assign a value
                    // that every counted curve already holds, so the push they trigger changes
                    // nothing.
                    if (_allCurvesRecoveryRange.HasValue)
                    {
                        RefreshRecoveryRangeForAllCurves(_allCurvesRecoveryRange.Value);
                    }

                    NotifyOnPropertyChanged("AllCurvesRecoveryRange");
                }
            }
        }

        public CurveFitEnum? AllCurvesCurveFit
        {
            get => _allCurvesCurveFit;
            set
            {
                // As with the recovery range, a null value just marks the fits as mixed and writes
                // nothing to the curves.
                if (value != _allCurvesCurveFit)
                {
                    _allCurvesCurveFit = value;

                    if (_allCurvesCurveFit.HasValue)
                    {
                        RefreshCurveFitForAllCurves(_allCurvesCurveFit.Value);
                    }

                    NotifyOnPropertyChanged("AllCurvesCurveFit");
                }
            }
        }

        public CurveWeightingEnum? AllCurvesCurveWeighting
        {
            get => _allCurvesCurveWeighting;
            set
            {
                // Same pattern as the other all-curves settings: a value is written to each
                // matching curve, and null is only shown.
                if (value != _allCurvesCurveWeighting)
                {
                    _allCurvesCurveWeighting = value;

                    if (_allCurvesCurveWeighting.HasValue)
                    {
                        RefreshCurveWeightingForAllCurves(_allCurvesCurveWeighting.Value);
                    }

                    NotifyOnPropertyChanged("AllCurvesCurveWeighting");
                }
            }
        }

        public AnalyteModel SelectedAnalyte
        {
            get => _selectedAnalyte;
            set
            {
                if (value != _selectedAnalyte)
                {
                    _selectedAnalyte = value;

                    // The Selected* setters skip the write to a curve when their value is null, so
                    // clearing them here changes no curve data.
                    if (_selectedAnalyte == null || _selectedAnalyte.CurveData == null)
                    {
                        SelectedCurveFit = null;
                        SelectedCurveWeighting = null;

                        SelectedRecoveryRange = null;
                    }
                    else
                    {
                        // The assay set must be set before the lookup below, because the lookup
                        // and every later per-curve setter match on _selectedAssaySet.
                        SelectedAssaySet = _selectedAnalyte.SelectedAssaySet;

                        // Changing the assay set here does not recompute the AllCurves* summaries,
                        // so they still reflect the previous assay set until the next refresh.
                        var curve = _selectedAnalyte.CurveData.FirstOrDefault(a => a.AssaySet == _selectedAssaySet);

                        // When the analyte has no curve for its assay set, the previous Selected*
                        // values stay as they were.
                        if (curve != null)
                        {
                            // These values come from the curve itself, so each setter finds no
                            // difference, skips the write and recalculation, and only raises its
                            // change notification.
                            SelectedCurveFit = curve.CurveFit;
                            SelectedCurveWeighting = curve.CurveWeighting;

                            SelectedRecoveryRange = curve.RecoveryRange;
                        }

                    }

                    NotifyOnPropertyChanged("SelectedAnalyte");                    
                }
            }
        }

        public string SelectedAssaySet
        {
            get => _selectedAssaySet;
            set
            {
                // Only raises the change notification. Selected* values and the summaries are not
                // re-read; selecting an analyte is what drives that.
                if (_selectedAssaySet != value)
                {
                    _selectedAssaySet = value;

                    NotifyOnPropertyChanged("SelectedAssaySet");
                }
            }

        }

        public CurveFitEnum? SelectedCurveFit
        {
            get => _selectedCurveFit;
            set
            {
                if (value != _selectedCurveFit)
                {
                    _selectedCurveFit = value;

                    // The new value is always stored and announced, even when there is no analyte
                    // or matching curve to write it to.
                    if (_selectedAnalyte != null && _selectedAnalyte.CurveData != null)
                    {
                        CurveModel curve = _selectedAnalyte.CurveData.FirstOrDefault(a => a.AssaySet == _selectedAssaySet);

                        if (curve != null)
                        {
                            // A null value or an unchanged fit writes nothing. This is what stops
                            // SelectedAnalyte and the all-curves push from triggering a second
                            // recalculation.
                            if (_selectedCurveFit.HasValue && _selectedCurveFit != curve.CurveFit)
                            {
                                curve.AssaySet = _selectedAssaySet;

                                curve.CurveFit = _selectedCurveFit.Value;

                                // A change of fit needs both the curve and the LOQ recalculated.
                                // The flag must be set before PerformCalculations runs.
                                _selectedAnalyte.NeedsCurveAndLoqCalculation = true;

                                _selectedAnalyte.PerformCalculations(true);

                                // The edited curve may now differ from, or newly agree with, the
                                // other analytes, so the all-curves summary is derived again.
                                RefreshAllCurvesCurveFit();
                            }
                        }
                    }

                    NotifyOnPropertyChanged("SelectedCurveFit");
                }
            }
        }

        public CurveWeightingEnum? SelectedCurveWeighting
        {
            get => _selectedCurveWeighting;
            set
            {
                if (value != _selectedCurveWeighting)
                {
                    _selectedCurveWeighting = value;

                    // Same flow as SelectedCurveFit, applied to the weighting of the selected
                    // analyte's curve for the current assay set.
                    if (_selectedAnalyte != null && _selectedAnalyte.CurveData != null)
                    {
                        CurveModel curve = _selectedAnalyte.CurveData.FirstOrDefault(a => a.AssaySet == _selectedAssaySet);

                        if (curve != null)
                        {
                            if (_selectedCurveWeighting.HasValue && _selectedCurveWeighting != curve.CurveWeighting)
                            {
                                curve.AssaySet = _selectedAssaySet;

                                curve.CurveWeighting = _selectedCurveWeighting.Value;

                                // Changing the weighting also changes the fitted curve, so it
                                // needs the same full recalculation as a change of fit.
                                _selectedAnalyte.NeedsCurveAndLoqCalculation = true;

                                _selectedAnalyte.PerformCalculations(true);

                                RefreshAllCurvesCurveWeighting(); 
                            }
                        }
                    }

                    NotifyOnPropertyChanged("SelectedCurveWeighting");
                }
            }
        }

        public RecoveryRangeEnum? SelectedRecoveryRange
        {
            get => _selectedRecoveryRange;
            set
            {
                if (value != _selectedRecoveryRange)
                {
                    _selectedRecoveryRange = value;

                    if (_selectedAnalyte != null && _selectedAnalyte.CurveData != null)
                    {
                        // Find needs CurveData to be a List; like FirstOrDefault, it gives null
                        // when no curve matches.
                        CurveModel curve = _selectedAnalyte.CurveData.Find(a => a.AssaySet == _selectedAssaySet);

                        if (curve != null)
                        {
                            if (_selectedRecoveryRange.HasValue && _selectedRecoveryRange != curve.RecoveryRange)
                            {
                                curve.AssaySet = _selectedAssaySet;

                                curve.RecoveryRange = _selectedRecoveryRange.Value;

                                // A recovery range change only sets the LOQ flag. The curve fit
                                // itself is kept, unlike a change of fit or weighting.
                                _selectedAnalyte.NeedsLoqCalculation = true;

                                _selectedAnalyte.PerformCalculations(true);

                                RefreshAllCurvesRecoveryRange();
                            }
                        }
                    }

                    NotifyOnPropertyChanged("SelectedRecoveryRange");
                }
            }
        }

        public ICommand RemoveOutliersAllCurvesCommand
        {
            get => _removeOutliersAllCurvesCommand;
        }

        public ICommand RemoveOutliersCurrentCurveCommand
        {
            get => _removeOutliersCurrentCurveCommand;
        }

        /// <summary>
        /// Adding, removing or replacing analytes can change what they share, so all three
        /// summaries are recomputed. Edits inside an analyte's curves do not raise this event.
        /// </summary>
        private void _analytes_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            RefreshAllCurvesCurveFit();
            RefreshAllCurvesCurveWeighting();
            RefreshAllCurvesRecoveryRange();
        }
        /// <summary>
        /// Uses the first analyte with non-empty CurveData as the reference and compares each later
        /// one to it, giving up at the first difference. Example: A FourPL, B without curve data, C
        /// FourPL gives FourPL, because B is skipped. A FourPL and C FivePL gives null. A later
        /// analyte that has curve data but no curve for this assay set yields null, which also
        /// mismatches. An empty collection ends with null.
        /// </summary>
        private void RefreshAllCurvesCurveFit()
        {
            if (_analytes != null)
            {
                bool first = true;
                CurveFitEnum? current = null;
                CurveFitEnum? temp = null;

                foreach (AnalyteModel analyte in _analytes)
                {
                    if (analyte.CurveData != null && analyte.CurveData.Count > 0)
                    {
                        CurveModel curve = analyte.CurveData.FirstOrDefault(a => a.AssaySet == _selectedAssaySet);

                        // NotSet counts the same as a missing curve, so analytes whose fit is all
                        // NotSet give a null summary rather than NotSet.
                        if (curve != null && curve.CurveFit != CurveFitEnum.NotSet) { temp = curve.CurveFit; } 
                        else { temp = null; }

                        if (first)
                        {
                            current = temp;
                            first = false;
                        }
                        else if (current != temp)
                        {
                            AllCurvesCurveFit = null;
                            return;
                        }
                    }
                }

                // Assigned through the property so that a change raises the notification. Every
                // counted curve already has this value, so the push does nothing.
                AllCurvesCurveFit = current;
            }
            else
            {
                AllCurvesCurveFit = null;
            }
        }

        /// <summary>
        /// Same comparison as the curve-fit summary, except that no weighting value is treated as
        /// unset: every weighting, None included, is compared as it is.
        /// </summary>
        private void RefreshAllCurvesCurveWeighting()
        {
            if (_analytes != null)
            {
                bool first = true;
                CurveWeightingEnum? current = null;
                CurveWeightingEnum? temp = null;

                foreach (AnalyteModel analyte in _analytes)
                {
                    if (analyte.CurveData != null && analyte.CurveData.Count > 0)
                    {
                        CurveModel curve = analyte.CurveData.FirstOrDefault(a => a.AssaySet == _selectedAssaySet);

                        if (curve != null) { temp = curve.CurveWeighting; }
                        else { temp = null; }

                        if (first)
                        {
                            current = temp;
                            first = false;
                        }
                        else if (current != temp)
                        {
                            AllCurvesCurveWeighting = null;
                            return;
                        }
                    }
                }

                AllCurvesCurveWeighting = current;
            }
            else
            {
                AllCurvesCurveWeighting = null;
            }
        }

        /// <summary>
        /// Same comparison again, on the recovery range of each analyte's curve for the current
        /// assay set. A curve whose range is null gives null, as a missing curve does.
        /// </summary>
        private void RefreshAllCurvesRecoveryRange()
        {
            if (_analytes != null)
            {
                bool first = true;
                RecoveryRangeEnum? current = null;
                RecoveryRangeEnum? temp = null;

                foreach (AnalyteModel analyte in _analytes)
                {
                    if (analyte.CurveData != null && analyte.CurveData.Count > 0)
                    {
                        CurveModel curve = analyte.CurveData.FirstOrDefault(a => a.AssaySet == _selectedAssaySet);

                        if (curve != null) { temp = curve.RecoveryRange; }
                        else { temp = null; }

                        if (first)
                        {
                            current = temp;
                            first = false;
                        }
                        else if (current != temp)
                        {
                            AllCurvesRecoveryRange = null;
                            return;
                        }
                    }
                }

                AllCurvesRecoveryRange = current;
            }
            else
            {
                AllCurvesRecoveryRange = null;
            }
        }

        /// <summary>
        /// Writes the fit to each analyte's curve for the current assay set, skipping curves that
        /// already have it. Only the selected analyte is recalculated now; the others are just
        /// flagged for a later run of their calculations.
        /// </summary>
        private void RefreshCurveFitForAllCurves(CurveFitEnum fit)
        {
            if (_analytes != null)
            {
                foreach (AnalyteModel analyte in _analytes)
                {
                    if (analyte.CurveData != null && analyte.CurveData.Count > 0)
                    {
                        CurveModel curve = analyte.CurveData.FirstOrDefault(a => a.AssaySet == _selectedAssaySet);

                        if (curve != null)
                        {
                            if (curve.CurveFit != fit)
                            {
                                curve.CurveFit = fit;

                                if (_selectedAnalyte == analyte)
                                {
                                    analyte.NeedsCurveAndLoqCalculation = true;

                                    analyte.PerformCalculations(true);

                                    // Keeps the per-curve selector in step. Its setter finds the
                                    // curve already holds this fit, so it does not recalculate
                                    // again.
                                    SelectedCurveFit = fit;
                                }
                                else
                                {
                                    // Other analytes get only the flag, which avoids recalculating
                                    // every analyte on one change.
                                    analyte.NeedsCurveAndLoqCalculation = true;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same pattern as RefreshCurveFitForAllCurves, with both curve and LOQ flagged because
        /// weighting changes the fit.
        /// </summary>
        private void RefreshCurveWeightingForAllCurves(CurveWeightingEnum weighting)
        {
            if (_analytes != null)
            {
                foreach (AnalyteModel analyte in _analytes)
                {
                    if (analyte.CurveData != null && analyte.CurveData.Count > 0)
                    {
                        CurveModel curve = analyte.CurveData.FirstOrDefault(a => a.AssaySet == _selectedAssaySet);

                        if (curve != null)
                        {
                            if (curve.CurveWeighting != weighting)
                            {
                                curve.CurveWeighting = weighting;

                                if (_selectedAnalyte == analyte)
                                {
                                    analyte.NeedsCurveAndLoqCalculation = true;

                                    analyte.PerformCalculations(true);

                                    SelectedCurveWeighting = weighting;
                                }
                                else
                                {
                                    analyte.NeedsCurveAndLoqCalculation = true;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The range is nullable and is written straight into the curve. The only caller passes a
        /// value that has been checked to be non-null.
        /// </summary>
        private void RefreshRecoveryRangeForAllCurves(RecoveryRangeEnum? range)
        {
            if (_analytes != null)
            {
                foreach (AnalyteModel analyte in _analytes)
                {
                    if (analyte.CurveData != null && analyte.CurveData.Count > 0)
                    {
                        CurveModel curve = analyte.CurveData.FirstOrDefault(a => a.AssaySet == _selectedAssaySet);

                        if (curve != null)
                        {
                            if (curve.RecoveryRange != range)
                            {
                                curve.RecoveryRange = range;

                                if (_selectedAnalyte == analyte)
                                {
                                    // As with the per-curve setter, a range change needs only the
                                    // LOQ recalculation.
                                    analyte.NeedsLoqCalculation = true;

                                    analyte.PerformCalculations(true);

                                    SelectedRecoveryRange = range;
                                }
                                else
                                {
                                    analyte.NeedsLoqCalculation = true;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Flags every analyte in the collection for outlier removal, including those without curve
        /// data, and only the selected analyte is recalculated right away.
        /// </summary>
        private void RemoveOutliersAllCurves(object parameter)
        {
            Trace.WriteLine("Remove outliers all");

            // A null collection makes this do nothing, with no notification.
            if (_analytes != null)
            {
                this.NotifyOnPropertyChanging("RemoveOutliersAllCurves");

                foreach (AnalyteModel analyte in _analytes)
                {
                    analyte.NeedsOutlierRemoval = true;

                    // A reference comparison: only the instance that is the current selection is
                    // calculated now.
                    if (_selectedAnalyte == analyte)
                    {
                        analyte.PerformCalculations(true);
                    }
                }

                this.NotifyOnPropertyChanging("RemoveOutliersAllCurves");
            }
        }

        /// <summary>
        /// Works only on the selected analyte and does nothing when none is selected.
        /// </summary>
        private void RemoveOutliersCurrentCurve(object parameter)
        {
            Trace.WriteLine("Remove outliers current");

            if (_selectedAnalyte != null)
            {
                this.NotifyOnPropertyChanging("RemoveOutliersCurrentCurve");

                // The flag has to be set before the calculation call so that this run removes the
                // outliers.
                _selectedAnalyte.NeedsOutlierRemoval = true;
                _selectedAnalyte.PerformCalculations(true);

                this.NotifyOnPropertyChanged("RemoveOutliersCurrentCurve");
            }
        }
    }
}
