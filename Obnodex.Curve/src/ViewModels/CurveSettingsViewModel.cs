/*
 * Backs a curve-settings panel. It holds the analyte list, the fixed choice lists for curve fit,
 * weighting, recovery range and concentration CV limit, and the four current choices. Choosing an
 * analyte or assay set copies that curve's stored values into the four Selected* properties. Each
 * of those setters writes a changed value back into the selected analyte's curve for the current
 * assay set, raises the matching recalculation flag and recalculates that analyte at once. The
 * copy commands push the current choice to the same assay set's curve of every other analyte but
 * only flag those analytes, while the outlier commands flag analytes and recalculate just the
 * selected one. Every curve lookup uses the shared selected analyte and selected assay set, so a
 * dropdown edit reaches a curve only when both match an existing curve.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using Jaldevan.Core;
using Jaldevan.Core.Curve;
using Obnodex.Core.DataClasses;

namespace Obnodex.Curve.ViewModels
{
    /// <summary>
    /// Notification comes from ViewModelBase. Each setter that checks for a change raises
    /// NotifyOnPropertyChanging before the change and NotifyOnPropertyChanged after it, except
    /// SelectedAssaySet, which raises only the second.
    /// </summary>
    public class CurveSettingsViewModel : ViewModelBase
    {
        /// <summary>
        /// Starts with an empty analyte list and no selections. The choice lists are filled in a
        /// fixed order, which becomes the dropdown order. Fields are assigned directly, so no
        /// notifications fire, and the Analytes handler is not attached to this first collection.
        /// </summary>
        public CurveSettingsViewModel()
        {
            // Generate empry list
            _analytes = new ObservableCollection<AnalyteModel>();
            _selectedAnalyte = null;

            // fit dropdown
            _curveFits = new ObservableCollection<CurveFitEnum>();
            _curveFits.Add(CurveFitEnum.FourPL);
            _curveFits.Add(CurveFitEnum.FivePL);
            _selectedCurveFit = null;

            // weightings dropdown
            _curveWeightings = new ObservableCollection<CurveWeightingEnum>();
            _curveWeightings.Add(CurveWeightingEnum.None);
            _curveWeightings.Add(CurveWeightingEnum.OneOverYSquared);
            _curveWeightings.Add(CurveWeightingEnum.OneOverY);
            _selectedCurveWeighting = null;

            // Recovery Range combobox
            _recoveryRanges = new ObservableCollection<RecoveryRangeEnum>();
            _recoveryRanges.Add(RecoveryRangeEnum.None);
            _recoveryRanges.Add(RecoveryRangeEnum.Forty);
            _recoveryRanges.Add(RecoveryRangeEnum.Thirty);
            _recoveryRanges.Add(RecoveryRangeEnum.Twenty);
            _recoveryRanges.Add(RecoveryRangeEnum.Ten);
            _selectedRecoveryRange = null;

            // Concentration Cv Limit combobox
            _concentrationCvLimits = new ObservableCollection<ConcentrationCvLimitEnum>();
            _concentrationCvLimits.Add(ConcentrationCvLimitEnum.none);
            _concentrationCvLimits.Add(ConcentrationCvLimitEnum.CV5);
            _concentrationCvLimits.Add(ConcentrationCvLimitEnum.CV10);
            _concentrationCvLimits.Add(ConcentrationCvLimitEnum.CV15);
            _concentrationCvLimits.Add(ConcentrationCvLimitEnum.CV20);
            _concentrationCvLimits.Add(ConcentrationCvLimitEnum.CV25);
            _concentrationCvLimits.Add(ConcentrationCvLimitEnum.CV30);
            _concentrationCvLimits.Add(ConcentrationCvLimitEnum.CV35);
            _concentrationCvLimits.Add(ConcentrationCvLimitEnum.CV40);
            _selectedConcentrationCvLimit = null;

            // Each command calls its method with the command parameter, and none of the six
            // methods reads that parameter.
            this.RemoveOutliersAllCurvesCommand = new RelayCommand(RemoveOutliersAllCurves);
            this.RemoveOutliersCurrentCurveCommand = new RelayCommand(RemoveOutliersCurrentCurve);
            this.CopyCurveFitToAllCurvesCommand = new RelayCommand(CopyCurveFitToAllCurves);
            this.CopyCurveWeightingToAllCurvesCommand = new RelayCommand(CopyCurveWeightingToAllCurves);
            this.CopyRecoveryRangeToAllCurvesCommand = new RelayCommand(CopyRecoveryRangeToAllCurves);
            this.CopyConcentrationCvLimitToAllCurvesCommand = new RelayCommand(CopyConcentrationCvLimitToAllCurves);
        }

        #region propval

        private ObservableCollection<AnalyteModel> _analytes;
        private ObservableCollection<CurveFitEnum> _curveFits;
        private ObservableCollection<CurveWeightingEnum> _curveWeightings;
        /// <summary>
        /// The analyte whose curve the Selected* setters edit; while it is null no setter writes to
        /// any curve.
        /// </summary>
        private AnalyteModel _selectedAnalyte;
        /// <summary>
        /// The four Selected* fields are nullable so the dropdowns can show no choice when there is
        /// no analyte or curve to read from.
        /// </summary>
        private CurveFitEnum? _selectedCurveFit;
        private CurveWeightingEnum? _selectedCurveWeighting;
        private ObservableCollection<RecoveryRangeEnum> _recoveryRanges;
        private RecoveryRangeEnum? _selectedRecoveryRange;
        private ObservableCollection<ConcentrationCvLimitEnum> _concentrationCvLimits;
        private ConcentrationCvLimitEnum? _selectedConcentrationCvLimit;
        /// <summary>
        /// The assay set used for every curve lookup. It starts at "1" and is kept while no analyte
        /// is selected, so the next selected analyte opens on it.
        /// </summary>
        private string _selectedAssaySet = "1";

        #endregion propval

        #region commands

        public System.Windows.Input.ICommand RemoveOutliersAllCurvesCommand { get; set; }

        public System.Windows.Input.ICommand RemoveOutliersCurrentCurveCommand { get; set; }

        public System.Windows.Input.ICommand CopyCurveFitToAllCurvesCommand { get; set; }

        public System.Windows.Input.ICommand CopyCurveWeightingToAllCurvesCommand { get; set; }

        public System.Windows.Input.ICommand CopyRecoveryRangeToAllCurvesCommand { get; set; }

        public System.Windows.Input.ICommand CopyConcentrationCvLimitToAllCurvesCommand { get; set; }
        #endregion commands

        #region public properties and backers

        /// <summary>
        /// Replacing the collection moves the CollectionChanged subscription from the old instance
        /// to the new one, so a replaced list no longer calls back into this object. Null is
        /// allowed on either side, and assigning the same instance does nothing because the check
        /// compares references.
        /// </summary>
        public ObservableCollection<AnalyteModel> Analytes
        {
            get { return _analytes; }
            set
            {
                if (_analytes != value)
                {
                    NotifyOnPropertyChanging("Analytes");
                    if (_analytes != null)
                    {
                        _analytes.CollectionChanged -= _analytes_CollectionChanged;
                    }
                    _analytes = value;
                    if (_analytes != null)
                    {
                        _analytes.CollectionChanged += _analytes_CollectionChanged;
                    }
                    NotifyOnPropertyChanged("Analytes");
                }
            }
        }

        /// <summary>
        /// Only a different collection instance raises notifications here; adding or removing items
        /// inside the current one goes through the collection's own events.
        /// </summary>
        public ObservableCollection<CurveFitEnum> CurveFits
        {
            get { return _curveFits; }
            set
            {
                if (_curveFits != value)
                {
                    NotifyOnPropertyChanging("CurveFits");
                    _curveFits = value;
                    NotifyOnPropertyChanged("CurveFits");
                }
            }
        }

        public ObservableCollection<RecoveryRangeEnum> RecoveryRanges
        {
            get { return _recoveryRanges; }
            set
            {
                if (_recoveryRanges != value)
                {
                    NotifyOnPropertyChanging(nameof(RecoveryRanges));
                    _recoveryRanges = value;
                    NotifyOnPropertyChanged(nameof(RecoveryRanges));
                }
            }
        }

        public ObservableCollection<ConcentrationCvLimitEnum> ConcentrationCvLimits
        {
            get { return _concentrationCvLimits; }
            set
            {
                if (_concentrationCvLimits != value)
                {
                    NotifyOnPropertyChanging(nameof(ConcentrationCvLimits));
                    _concentrationCvLimits = value;
                    NotifyOnPropertyChanged(nameof(ConcentrationCvLimits));
                }
            }
        }

        public ObservableCollection<CurveWeightingEnum> CurveWeightings
        {
            get { return _curveWeightings; }
            set
            {
                if (_curveWeightings != value)
                {
                    NotifyOnPropertyChanging("CurveWeightings");
                    _curveWeightings = value;
                    NotifyOnPropertyChanged("CurveWeightings");
                }
            }
        }

        /// <summary>
        /// Notification order is Changing for SelectedAnalyte, then the full notifications of each
        /// Selected* setter that changes, then Changed for SelectedAnalyte. Listeners therefore see
        /// the new dropdown values before the analyte change completes.
        /// </summary>
        public AnalyteModel SelectedAnalyte
        {
            get { return _selectedAnalyte; }
            set
            {
                if (_selectedAnalyte != value)
                {
                    NotifyOnPropertyChanging(nameof(SelectedAnalyte));
                    _selectedAnalyte = value;

                    // With no analyte or no curve data the four setters cannot find a curve, so
                    // setting them to null only empties the dropdowns and writes nothing.
                    if (_selectedAnalyte == null || _selectedAnalyte.CurveData == null)
                    {
                        this.SelectedCurveFit = null;
                        this.SelectedCurveWeighting = null;
                        this.SelectedRecoveryRange = null;
                        this.SelectedConcentrationCvLimit = null;
                    }
                    else
                    {
                        // _selectedAnalyte is already set, so the Selected* setters below look up
                        // this same curve. They receive the curve's own values, so their change
                        // checks find no difference and no recalculation runs. If CurveData holds
                        // no curve for the current assay set, the dropdowns keep their values.
                        CurveModel cm = this._selectedAnalyte.CurveData.FirstOrDefault(a => a.AssaySet == _selectedAssaySet);
                        // Copies this view model's assay set into the analyte before the dropdowns
                        // are filled, and does so even when cm turns out null.
                        _selectedAnalyte.SelectedAssaySet = _selectedAssaySet;
                        if (cm != null)
                        {
                            this.SelectedCurveFit = cm.CurveFit;
                            this.SelectedCurveWeighting = cm.CurveWeighting;
                            this.SelectedRecoveryRange = cm.RecoveryRange;
                            this.SelectedConcentrationCvLimit = cm.ConcentrationCvLimit;
                        }
                    }

                    NotifyOnPropertyChanged(nameof(SelectedAnalyte));
                }
            }
        }

        /// <summary>
        /// Only applies when analyte is selected, ignored otherwise
        /// </summary>
        public string SelectedAssaySet
        {
            get { return _selectedAssaySet; }
            set
            {
                if (this._selectedAssaySet != value)
                {
                    // The field is written before the Selected* setters run because they look the
                    // curve up by it. In the reverse order they would compare the new set's values
                    // against the old set's curve and could write them into it.
                    this._selectedAssaySet = value;
                    if (this._selectedAnalyte != null)
                    {
                        _selectedAnalyte.SelectedAssaySet = this._selectedAssaySet;

                        // need to change curve fit settings to match assay set
                        CurveModel cm = this._selectedAnalyte.CurveData?.Find(obj => obj.AssaySet == _selectedAssaySet);
                        if (cm != null)
                        {
                            SelectedCurveFit = cm.CurveFit;
                            SelectedCurveWeighting = cm.CurveWeighting;
                            SelectedConcentrationCvLimit = cm.ConcentrationCvLimit;
                            SelectedRecoveryRange = cm.RecoveryRange;
                        }
                    }

                    NotifyOnPropertyChanged(nameof(SelectedAssaySet));
                }
            }
        }

        /// <summary>
        /// Selected curve fit only applies to current selected analyte
        /// </summary>
        public CurveFitEnum? SelectedCurveFit
        {
            get { return _selectedCurveFit; }
            set
            {
                if (_selectedCurveFit != value)
                {
                    NotifyOnPropertyChanging(nameof(SelectedCurveFit));
                    _selectedCurveFit = value;

                    // Write-back needs an analyte with a curve for the current assay set, a
                    // non-null value and a value that differs from the stored fit. Example: the
                    // curve holds FourPL and FivePL is picked, so FivePL is stored, the
                    // curve-and-LOQ flag is set and the analyte recalculates. Picking null only
                    // clears the dropdown.
                    if (_selectedAnalyte != null && _selectedAnalyte.CurveData != null)
                    {
                        CurveModel cm = this._selectedAnalyte.CurveData.FirstOrDefault(a => a.AssaySet == _selectedAssaySet);
                        if (cm != null && _selectedCurveFit.HasValue)
                        {
                            if (_selectedCurveFit.Value != cm.CurveFit)
                            {
                                cm.CurveFit = _selectedCurveFit.Value;
                                // The flag is set before the call so it is already in place when
                                // PerformCalculations runs.
                                _selectedAnalyte.NeedsCurveAndLoqCalculation = true;
                                _selectedAnalyte.PerformCalculations(true); // everything
                            }
                        }
                    }

                    NotifyOnPropertyChanged(nameof(SelectedCurveFit));
                }
            }
        }

        /// <summary>
        /// Selected curve weighting only applies to current selected analyte
        /// </summary>
        public CurveWeightingEnum? SelectedCurveWeighting
        {
            get { return _selectedCurveWeighting; }
            set
            {
                if (_selectedCurveWeighting != value)
                {
                    NotifyOnPropertyChanging(nameof(SelectedCurveWeighting));
                    _selectedCurveWeighting = value;

                    // Same rule as the curve fit. A non-null weighting that differs from the
                    // curve's is stored, flags a curve and LOQ recalculation, and recalculates
                    // now.
                    if (_selectedAnalyte != null && _selectedAnalyte.CurveData != null)
                    {
                        CurveModel cm = this._selectedAnalyte.CurveData.FirstOrDefault(a => a.AssaySet == _selectedAssaySet);
                        if (cm != null && _selectedCurveWeighting.HasValue)
                        {
                            if (_selectedCurveWeighting.Value != cm.CurveWeighting)
                            {
                                cm.CurveWeighting = _selectedCurveWeighting.Value;
                                _selectedAnalyte.NeedsCurveAndLoqCalculation = true;
                                _selectedAnalyte.PerformCalculations(true); // everything
                            }
                        }
                    }

                    NotifyOnPropertyChanged(nameof(SelectedCurveWeighting));
                }
            }
        }

        /// <summary>
        /// Selected recovery range only applies to current selected analyte
        /// </summary>
        public RecoveryRangeEnum? SelectedRecoveryRange
        {
            get { return _selectedRecoveryRange; }
            set
            {
                if (_selectedRecoveryRange != value)
                {
                    NotifyOnPropertyChanging(nameof(SelectedRecoveryRange));
                    _selectedRecoveryRange = value;

                    if (_selectedAnalyte != null && _selectedAnalyte.CurveData != null)
                    {
                        CurveModel cm = this._selectedAnalyte.CurveData.FirstOrDefault(a => a.AssaySet == _selectedAssaySet);
                        // Here all three tests sit in one condition. A change stores the range but
                        // raises only NeedsLoqCalculation, because this setter leaves fit and
                        // weighting untouched. Example: changing the curve from Ten to Twenty
                        // stores Twenty, sets the LOQ flag and recalculates.
                        if (cm != null && _selectedRecoveryRange.HasValue && _selectedRecoveryRange.Value != cm.RecoveryRange)
                        {
                            cm.RecoveryRange = _selectedRecoveryRange.Value;
                            _selectedAnalyte.NeedsLoqCalculation = true;
                            _selectedAnalyte.PerformCalculations(true); // everything
                        }
                    }

                    NotifyOnPropertyChanged(nameof(SelectedRecoveryRange));
                }
            }
        }

        /// <summary>
        /// Selected concentration CV limit only applies to current selected analyte
        /// </summary>
        public ConcentrationCvLimitEnum? SelectedConcentrationCvLimit
        {
            get { return _selectedConcentrationCvLimit; }
            set
            {
                if (_selectedConcentrationCvLimit != value)
                {
                    NotifyOnPropertyChanging(nameof(SelectedConcentrationCvLimit));
                    _selectedConcentrationCvLimit = value;

                    if (_selectedAnalyte != null && _selectedAnalyte.CurveData != null)
                    {
                        CurveModel cm = this._selectedAnalyte.CurveData.FirstOrDefault(a => a.AssaySet == _selectedAssaySet);
                        if (cm != null)
                        {
                            // There is no HasValue check here because the curve's limit is
                            // nullable. Choosing null while a curve holding a limit is selected
                            // writes null, sets the LOQ flag and recalculates.
                            if (_selectedConcentrationCvLimit != cm.ConcentrationCvLimit)
                            {
                                cm.ConcentrationCvLimit = _selectedConcentrationCvLimit;
                                _selectedAnalyte.NeedsLoqCalculation = true;
                                _selectedAnalyte.PerformCalculations(true); // everything
                            }
                        }
                    }

                    NotifyOnPropertyChanged(nameof(SelectedConcentrationCvLimit));
                }
            }
        }
        #endregion public properties

        #region event handlers

        /// <summary>
        /// Attached and detached by the Analytes setter as collections are swapped.
        /// </summary>
        private void _analytes_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
        }

        #endregion event handlers

        #region remove outliers actions

        /// <summary>
        /// Flags every analyte for outlier removal but recalculates only the selected one. The rest
        /// keep the flag, and this method runs no calculation for them. A null list does nothing.
        /// </summary>
        internal void RemoveOutliersAllCurves(object parameter)
        {
            Trace.WriteLine("Remove outliers all");

            if (_analytes is not null)
            {
                // Raises a changing notification named after this method before any analyte is
                // touched.
                NotifyOnPropertyChanging(nameof(RemoveOutliersAllCurves));

                foreach (AnalyteModel am in _analytes)
                {
                    am.NeedsOutlierRemoval = true;
                    if (_selectedAnalyte == am)
                    {
                        am.PerformCalculations(true);
                    }
                }
            }
        }

        /// <summary>
        /// Flags and recalculates the selected analyte only; does nothing when none is selected.
        /// </summary>
        internal void RemoveOutliersCurrentCurve(object parameter)
        {
            Trace.WriteLine("Remove outliers current");

            if (_selectedAnalyte is not null)
            {
                NotifyOnPropertyChanging(nameof(RemoveOutliersCurrentCurve));
                _selectedAnalyte.NeedsOutlierRemoval = true;
                _selectedAnalyte.PerformCalculations(true);
            }
        }
        #endregion remove outliers actions

        #region copy actions

        /// <summary>
        /// Copies the selected fit to the current assay set's curve of every other analyte that has
        /// curve data. Null entries and analytes without a matching curve are skipped. Only a curve
        /// whose fit differs is changed and flagged for curve and LOQ recalculation, and no
        /// calculation runs here. Nothing happens when there is no list or no fit chosen.
        /// </summary>
        internal void CopyCurveFitToAllCurves(object parameter)
        {
            Trace.WriteLine("Copy Curve Fit");

            if (_analytes is null || !_selectedCurveFit.HasValue)
            {
                return;
            }

            NotifyOnPropertyChanging(nameof(CopyCurveFitToAllCurves));

            foreach (AnalyteModel am in _analytes.Where(am => am.CurveData != null))
            {
                CurveModel cm = am.CurveData.FirstOrDefault(c => c?.AssaySet == _selectedAssaySet);
                if (cm != null)
                {
                    // cm was found by its assay set, so the second test is always false. The check
                    // therefore only skips the selected analyte, whose curve the SelectedCurveFit
                    // setter writes directly.
                    if (am != _selectedAnalyte || cm.AssaySet != _selectedAssaySet)
                    {
                        // Example: with FivePL selected, an analyte whose set "1" curve holds
                        // FourPL gets FivePL and the flag, while one already on FivePL is left
                        // unflagged.
                        if (cm.CurveFit != _selectedCurveFit.Value)
                        {
                            cm.CurveFit = _selectedCurveFit.Value;
                            am.NeedsCurveAndLoqCalculation = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same pass as the fit copy, for the weighting. Find also skips null entries, and changed
        /// analytes are flagged for curve and LOQ recalculation.
        /// </summary>
        internal void CopyCurveWeightingToAllCurves(object parameter)
        {
            Trace.WriteLine("Copy Curve Weighting");

            if (_analytes is null || !_selectedCurveWeighting.HasValue)
            {
                return;
            }

            NotifyOnPropertyChanging(nameof(CopyCurveWeightingToAllCurves));

            foreach (AnalyteModel am in _analytes.Where(am => am.CurveData != null))
            {
                CurveModel cm = am.CurveData.Find(c => c != null && c.AssaySet == _selectedAssaySet);
                if (cm != null)
                {
                    if (am != _selectedAnalyte || cm.AssaySet != _selectedAssaySet)
                    {
                        if (cm.CurveWeighting != _selectedCurveWeighting.Value)
                        {
                            cm.CurveWeighting = _selectedCurveWeighting.Value;
                            am.NeedsCurveAndLoqCalculation = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same pass for the recovery range. As in the SelectedRecoveryRange setter, changed
        /// analytes get only the LOQ flag.
        /// </summary>
        internal void CopyRecoveryRangeToAllCurves(object parameter)
        {
            Trace.WriteLine("Copy Recovery Range");

            if (_analytes is null || !_selectedRecoveryRange.HasValue)
            {
                return;
            }

            NotifyOnPropertyChanging(nameof(CopyRecoveryRangeToAllCurves));

            foreach (AnalyteModel am in _analytes.Where(am => am.CurveData != null))
            {
                CurveModel cm = am.CurveData.FirstOrDefault(c => c?.AssaySet == _selectedAssaySet);
                if (cm != null)
                {
                    if (am != _selectedAnalyte || cm.AssaySet != _selectedAssaySet)
                    {
                        // Both sides are nullable, and the guard at the top ensures the copied
                        // value is not null.
                        if (cm.RecoveryRange != _selectedRecoveryRange)
                        {
                            cm.RecoveryRange = _selectedRecoveryRange;
                            am.NeedsLoqCalculation = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same pass for the CV limit. Unlike the SelectedConcentrationCvLimit setter, the guard at
        /// the top keeps a null limit from being copied.
        /// </summary>
        internal void CopyConcentrationCvLimitToAllCurves(object parameter)
        {
            Trace.WriteLine("Copy Concentration CV Limit");

            if (_analytes is null || !_selectedConcentrationCvLimit.HasValue)
            {
                return;
            }

            NotifyOnPropertyChanging(nameof(CopyConcentrationCvLimitToAllCurves));

            foreach (AnalyteModel am in _analytes.Where(am => am.CurveData != null))
            {
                CurveModel cm = am.CurveData.FirstOrDefault(c => c?.AssaySet == _selectedAssaySet);
                if (cm != null)
                {
                    if (am != _selectedAnalyte || cm.AssaySet != _selectedAssaySet)
                    {
                        // Only curves whose limit differs are changed, so running the copy twice
                        // flags nothing the second time.
                        if (cm.ConcentrationCvLimit != _selectedConcentrationCvLimit)
                        {
                            cm.ConcentrationCvLimit = _selectedConcentrationCvLimit;
                            am.NeedsLoqCalculation = true;
                        }
                    }
                }
            }
        }
        #endregion copy actions
    }
}
