/*
 * Builds and holds per-analyte view models for an imported plate run. CreateListFromRun turns a
 * RunModel into one AnalyteModel per distinct analyte name. Each model gets a point for every well
 * of every plate, and each point is classified as standard, control, unknown or blank and given a
 * group number. The property setters raise change notifications through the base class. After
 * import, each analyte runs PerformCalculations: it filters points by assay set and runs the
 * background, curve and LOQ routines that the Needs flags select, then can run recovery-based
 * outlier removal and one recalculation.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Jaldevan.Core.Curve;
using Obnodex.Core.LuminexCsv.Models;
using AnalyteModel = Obnodex.Core.LuminexCsv.Models.AnalyteModel;
using LocationModel = Obnodex.Core.LuminexCsv.Models.LocationModel;
using PlateModel = Obnodex.Core.LuminexCsv.Models.PlateModel;
using RunModel = Obnodex.Core.LuminexCsv.Models.RunModel;

namespace Obnodex.Core.DataClasses
{
    /// <summary>
    /// Holds one analyte's names, bead region, display order, curve settings per assay set and the
    /// well points for every plate. It also holds flags that choose which steps the next
    /// PerformCalculations call runs.
    /// </summary>
    public class AnalyteModel : ViewModelBase
    {
        private string _analyteName;
        /// <summary>
        /// CreateListFromRun sets this and AnalyteName to the same run analyte name, so the two
        /// only differ once one of them is assigned again.
        /// </summary>
        private string _importedAnalyteName;
        private List<CurveModel> _curveData;
        private FullyObservableCollection<AnalytePoint> _points;
        private bool _included;
        /// <summary>
        /// Filled from the run's bead id. CreateListFromRun only accepts an integer that no other
        /// analyte entry in the same run uses.
        /// </summary>
        private int _beadRegionId;
        private int _displayIndex;
        /// <summary>
        /// Staged display position that is kept apart from _displayIndex until
        /// RefreshDisplayIndexFromPending copies it across.
        /// </summary>
        private int _pendingDisplayIndex;
        private string _units;
        private List<GraphSetting> _graphSettings;
        /// <summary>
        /// PerformOutlierRemoval compares this with CurveModel.AssaySet using ordinal string
        /// equality, so "1" and "01" do not match. The default "1" is the only assay set that
        /// CreateListFromRun creates.
        /// </summary>
        public string SelectedAssaySet = "1";

        /// <summary>
        /// Starts with empty, non-null collections, so the Units setter's ForEach and the loops in
        /// PerformCalculations work on a new instance that has no data yet.
        /// </summary>
        public AnalyteModel()
        {
            _points = new FullyObservableCollection<AnalytePoint>();
            _curveData = new List<CurveModel>();
            _graphSettings = new List<GraphSetting>();
        }

        public string AnalyteName
        {
            get { return _analyteName; }
            set
            {
                // Only a real change stores the value and notifies, so assigning the same name
                // again raises no event. The other guarded setters below follow the same pattern.
                if (_analyteName != value)
                {
                    _analyteName = value;
                    NotifyOnPropertyChanged("AnalyteName");
                }
            }
        }

        public string ImportedAnalyteName
        {
            get { return _importedAnalyteName; }
            set
            {
                if (_importedAnalyteName != value)
                {
                    _importedAnalyteName = value;
                    NotifyOnPropertyChanged("ImportedAnalyteName");
                }
            }
        }

        public int BeadRegionId
        {
            get { return _beadRegionId; }
            set
            {
                if (_beadRegionId != value)
                {
                    _beadRegionId = value;
                    NotifyOnPropertyChanged("BeadRegionId");
                }
            }
        }

        public List<CurveModel> CurveData
        {
            get { return _curveData; }
            set
            {
                // Unlike the guarded setters, this one stores and notifies on every assignment,
                // even when the same list instance is assigned again.
                _curveData = value;
                NotifyOnPropertyChanged("CurveData");
            }
        }

        public List<GraphSetting> GraphSettings
        {
            get { return _graphSettings; }
            set
            {
                // Notifies on every assignment without comparing against the current list.
                _graphSettings = value;
                NotifyOnPropertyChanged("GraphSettings");
            }
        }

        public bool Included
        {
            get { return _included; }
            set
            {
                if (_included != value)
                {
                    _included = value;
                    NotifyOnPropertyChanged("Included");
                }
            }
        }

        public int DisplayIndex
        {
            get { return _displayIndex; }
            set
            {
                if (_displayIndex != value)
                {
                    _displayIndex = value;
                    NotifyOnPropertyChanged("DisplayIndex");
                }
            }
        }

        /// <summary>
        /// Stages a display position without raising a notification. Views only see the change
        /// after RefreshDisplayIndexFromPending copies it into DisplayIndex, which does notify.
        /// </summary>
        public int PendingDisplayIndex
        {
            get { return _pendingDisplayIndex; }
            set
            {
                if (_pendingDisplayIndex != value)
                {
                    _pendingDisplayIndex = value;
                }
            }
        }

        /// <summary>
        /// CreateListFromRun sets these flags on new models, and PerformCalculations reads them.
        /// That method clears the curve, LOQ and background flags after each pass over the curve
        /// models, and clears NeedsOutlierRemoval once removal has run. Setting
        /// NeedsCurveAndLoqCalculation also causes the LOQ step to run.
        /// </summary>
        public bool NeedsCurveAndLoqCalculation { get; set; }
        public bool NeedsLoqCalculation { get; set; }
        public bool NeedsBackgroundCalculation { get; set; }
        public bool NeedsOutlierRemoval { get; set; }

        public FullyObservableCollection<AnalytePoint> Points
        {
            get { return _points; }
            set
            {
                if (_points != value)
                {
                    // When a collection was already present, the item handler is moved from the
                    // outgoing collection to the incoming one. When the field was null, the new
                    // collection is stored without attaching the handler.
                    if (_points != null)
                    {
                        Points.ItemPropertyChanged -= Points_ItemPropertyChanged;
                        _points = value;
                        Points.ItemPropertyChanged += Points_ItemPropertyChanged;
                        NotifyOnPropertyChanged("Points");
                    }
                    else
                    {
                        _points = value;
                        NotifyOnPropertyChanged("Points");
                    }
                }
            }
        }

        public string Units
        {
            get { return _units; }
            set
            {
                // A change is pushed to every curve model before notifying. Setting null on a
                // fresh instance is no change, so CreateListFromRun also writes the first curve
                // model's Units directly.
                if (_units != value)
                {
                    _units = value;
                    // Every assay set's curve model ends up with the analyte's units, whatever
                    // value it held before.
                    CurveData.ForEach(cd => { cd.Units = _units; });
                    NotifyOnPropertyChanged("Units");
                }
            }
        }

        private void Points_ItemPropertyChanged(object sender, ItemPropertyChangedEventArgs e)
        {
        }

        /// <summary>
        /// Re-decides Included for the standard points of the assay set named by SelectedAssaySet,
        /// using that curve model's recovery range. It returns true when any standard's Included
        /// value changed in either direction, so PerformCalculations knows to refit. Nothing
        /// changes and it returns false when no curve model matches the selected set or that model
        /// has no recovery range.
        /// </summary>
        public bool PerformOutlierRemoval()
        {
            var deactivatedOutlierPoint = false;
            var curveData = CurveData.FirstOrDefault(cd => cd.AssaySet == SelectedAssaySet);
            if (curveData != null)
            {
                if (curveData.RecoveryRange != null)
                {
                    // The tolerance gives a symmetric window around 100 percent recovery. For
                    // example, a tolerance of 20 gives limits of 80 and 120: a standard at 85
                    // percent is kept and one at 125 percent is excluded. Both limits are
                    // inclusive.
                    var tolerancePercent =
                                    curveData.RecoveryRange.Value.ToTolerancePercent();
                    var lowerLimit = 100.0 - tolerancePercent;
                    var upperLimit = 100.0 + tolerancePercent;

                    // Create a new collection of standard points for this analyte tab's selected assay set
                    var standardPoints = new FullyObservableCollection<AnalytePoint>((from p in Points
                                                                                      where (p.SampleUse == SampleUseEnum.Standard && p.AssaySet == (int)Convert.ToInt64(curveData.AssaySet))
                                                                                      select p));

                    // Apply recovery range requirements for each standard point (to item in the filtered collection)
                    foreach (AnalytePoint standardPoint in standardPoints)
                    {
                        // Included is saved before it is overwritten so the change check below can
                        // compare the old and new values.
                        var tempPrevInclude = standardPoint.Included;

                        // A standard with no recovery value cannot be placed in the window, so it
                        // is always excluded.
                        if (standardPoint.RecoveryPercent != null)
                        {
                            standardPoint.Included = (standardPoint.RecoveryPercent >= lowerLimit) &&
                                 (standardPoint.RecoveryPercent <= upperLimit) &&
                                 standardPoint.RecoveryPercent != null;
                        }
                        else
                            standardPoint.Included = false;

                        // Any flip counts, including a standard that is brought back in. Once the
                        // flag is true it stays true for the remaining points.
                        if (deactivatedOutlierPoint != true &&
                            tempPrevInclude != standardPoint.Included)
                            deactivatedOutlierPoint = true;
                    }
                }

            }

            // Stays false when no standard's Included value changed, which stops
            // PerformCalculations from recalculating.
            return deactivatedOutlierPoint;
        }

        /// <summary>
        ///     Performs the analyte calculations; this includes background, curve, and LOQ calculations (as indicated by
        ///     the related properties).
        /// </summary>
        public void PerformCalculations(bool updatePoints = true)
        {
            // Each curve model handles only the points of its own assay set. The string AssaySet
            // is converted to an integer to match the point's numeric AssaySet, so "1" matches
            // points in set 1. A non-numeric AssaySet makes Convert.ToInt64 throw.
            CurveData.ForEach(cm =>
            {
                var analytePoints = new FullyObservableCollection<AnalytePoint>();
                foreach (var point in Points)
                {
                    if (point.AssaySet == (int)Convert.ToInt64(cm.AssaySet))
                    {
                        analytePoints.Add(point);
                    }
                }

                // Within one curve model's pass, background runs first, then the curve fit, then
                // LOQ. The flags are cleared only after every curve model has been processed, so
                // each assay set gets the same steps.
                if (NeedsBackgroundCalculation)
                {
                    AnalytePoint.CalculateBackground(analytePoints, updatePoints);
                }

                if (NeedsCurveAndLoqCalculation)
                {
                    cm.CalculateCurve(analytePoints, updatePoints);
                    // A new curve fit makes the existing LOQ out of date, so the LOQ step is
                    // forced in the same pass.
                    NeedsLoqCalculation = true;
                }

                if (NeedsLoqCalculation)
                {
                    // The second argument is always true here, whatever the caller passed as
                    // updatePoints.
                    cm.CalculateLoq(analytePoints, true);
                }
            });

            // Clearing the flags here means a second call does nothing until a flag is set again.
            NeedsBackgroundCalculation = false;
            NeedsCurveAndLoqCalculation = false;
            NeedsLoqCalculation = false;

            // Outlier removal runs after the curves, because it reads each standard's recovery
            // percent.
            if (NeedsOutlierRemoval)
            {
                var hasAnyActiveOutlierPointDeactivated = PerformOutlierRemoval();

                // The flag is cleared before the recursive call, so the nested pass cannot run
                // outlier removal again. At most one refit follows. That refit redoes the curve
                // and LOQ but not the background, whose flag is already false.
                NeedsOutlierRemoval = false;
                if (hasAnyActiveOutlierPointDeactivated)
                {
                    NeedsCurveAndLoqCalculation = true;
                    // Refits the curves with the changed set of included standards.
                    PerformCalculations(updatePoints);
                }
            }
        }



        /// <summary>
        /// Commits staged display positions for the given analytes, visiting them in ascending
        /// pending order so DisplayIndex notifications are raised in the new display order. A null
        /// collection leaves everything unchanged.
        /// </summary>
        public static void RefreshDisplayIndexFromPending(ObservableCollection<AnalyteModel> analytes)
        {
            if (analytes != null)
            {
                foreach (var analyte in analytes.OrderBy(x => x.PendingDisplayIndex))
                {
                    analyte.DisplayIndex = analyte.PendingDisplayIndex;
                }
            }
        }

        /// <summary>
        /// Builds the analyte list for a run in stages. First it creates one model per name with a
        /// default curve model. Next it classifies each sample and analyte pair from the sample
        /// averages, then applies units and checks bead ids. It then creates blank well slots for
        /// every plate and fills them from the plate locations. Finally it assigns group numbers,
        /// sorts the points and runs the first calculations. It throws ApplicationException on a
        /// missing or duplicate bead id, a bad plate type, a well that does not match a slot, a
        /// negative expected concentration or a dilution factor below 1.
        /// </summary>
        public static FullyObservableCollection<AnalyteModel> CreateListFromRun(RunModel run)
        {
            // The model lookup is keyed by analyte name. The three sample dictionaries below use
            // sample name, a tab, then analyte name as the key. The group dictionaries map each
            // analyte name to its distinct group keys, in the order they were first seen.
            var analyteDictionary = new Dictionary<string, AnalyteModel>();
            var standardSampleAnalytes = new Dictionary<string, object>();
            var controlSampleAnalytes = new Dictionary<string, object>();
            var unknownSampleAnalytes = new Dictionary<string, object>();
            var standardGroupAnalytes = new Dictionary<string, List<double?>>();
            var unknownGroupAnalytes = new Dictionary<string, List<string>>();
            var controlGroupAnalytes = new Dictionary<string, List<double?>>();

            // Only the first run analyte with a given name creates a model, so later duplicates of
            // that name are skipped here.
            foreach (var analyte in run.Analytes)
            {
                if (!analyteDictionary.ContainsKey(analyte.Name))
                {
                    // Display positions follow the order of first appearance: the first distinct
                    // name gets 0, the second gets 1, and so on. The pending position starts out
                    // equal to the displayed one.
                    var analyteModel = new AnalyteModel
                    {
                        AnalyteName = analyte.Name,
                        ImportedAnalyteName = analyte.Name,
                        DisplayIndex = analyteDictionary.Count,
                        PendingDisplayIndex = analyteDictionary.Count
                    };
                    analyteDictionary.Add(analyte.Name, analyteModel);

                    // Every new analyte starts with a single curve model for assay set "1",
                    // holding the default fit, weighting, CV limit and recovery range.
                    analyteModel.CurveData.Add(new CurveModel
                    {
                        AssaySet = "1",
                        CurveFit = CurveFitEnum.FivePL,
                        CurveWeighting = CurveWeightingEnum.OneOverYSquared,
                        ConcentrationCvLimit = ConcentrationCvLimitEnum.CV20,
                        RecoveryRange = RecoveryRangeEnum.Twenty,
                        Units = null
                    });
                    // A new model needs background, curve and LOQ work. PerformCalculations runs
                    // these when the list is finished.
                    analyteModel.NeedsCurveAndLoqCalculation = true;
                    analyteModel.NeedsBackgroundCalculation = true;
                    analyteModel.Included = true;
                }
            }

            // Each sample and analyte pair is classified by the first result present: a standard
            // expected concentration, then a control expected concentration, then an average net
            // MFI. A pair with none of these is left out of all three dictionaries. Dictionary.Add
            // throws if the same sample name and analyte pair appears twice.
            foreach (var sample in run.Samples)
            {
                foreach (var analyteResults in sample.AverageAnalyteData.AnalyteResults)
                {
                    if (analyteResults.Value.Results["StandardExpectedConcentration"] != null)
                    {
                        standardSampleAnalytes.Add(sample.SampleName + "\t" + analyteResults.Key,
                            analyteResults.Value.Results["StandardExpectedConcentration"]);
                    }
                    else if (analyteResults.Value.Results["ControlExpectedConcentration"] != null)
                    {
                        controlSampleAnalytes.Add(sample.SampleName + "\t" + analyteResults.Key,
                            analyteResults.Value.Results["ControlExpectedConcentration"]);
                    }
                    else if (analyteResults.Value.Results["AvgNetMFI"] != null)
                    {
                        unknownSampleAnalytes.Add(sample.SampleName + "\t" + analyteResults.Key,
                            analyteResults.Value.Results["AvgNetMFI"]);
                    }
                }
            }

            // Collects the bead ids accepted so far to detect duplicates across all run analyte
            // entries, including entries that repeat a name.
            var setOfBeadIDsTest = new List<int>();
            foreach (var analyte in run.Analytes)
            {
                if (analyteDictionary.ContainsKey(analyte.Name))
                {
                    // The first curve model is set directly because, when the value does not
                    // change, the Units setter does not push it on. Blank or whitespace units are
                    // stored as null.
                    if (String.IsNullOrWhiteSpace(analyte.Units))
                    {
                        analyteDictionary[analyte.Name].CurveData[0].Units = null;
                        analyteDictionary[analyte.Name].Units = null;
                    }
                    else
                    {
                        analyteDictionary[analyte.Name].CurveData[0].Units = analyte.Units;
                        analyteDictionary[analyte.Name].Units = analyte.Units;
                    }
                }

                // Every run analyte entry needs a bead id that parses as an integer. An empty
                // value, a value that does not parse, or a value already seen stops the whole
                // import.
                if (string.IsNullOrWhiteSpace(analyte.BeadID))
                    throw new ApplicationException(
                        "Create analyte list from imported run failed, a bead id value was not specified");
                if (int.TryParse(analyte.BeadID, out var beadID))
                {
                    if (setOfBeadIDsTest.Contains(beadID))
                        throw new ApplicationException(
                            "Create analyte list from imported run failed, a duplicate bead id value was encountered");
                    // Two entries with the same name but different bead ids both pass, and the
                    // later one's id replaces the earlier one.
                    analyteDictionary[analyte.Name].BeadRegionId = beadID;
                    setOfBeadIDsTest.Add(beadID);
                }
                else
                    throw new ApplicationException(
                        "Create analyte list from imported run failed, a bead id value was not in the proper format");
            }

            foreach (var plate in run.Plates)
            {
                // The plate type comes from run metadata rather than from the plate itself, so
                // every plate is treated with the same well layout. The check is repeated for each
                // plate but always reads the same value.
                if (run.RunMetaData == null || run.RunMetaData.ProtocolPlate == null ||
                    !run.RunMetaData.ProtocolPlate.ContainsKey("Type"))
                    throw new ApplicationException(
                        "Create analyte list from imported run failed, plate type is missing encountered."
                    );
                if (!int.TryParse(run.RunMetaData.ProtocolPlate["Type"].ToString(), out var plateType))
                    throw new ApplicationException(
                        "Create analyte list from imported run failed, invalid value for plate type encountered."
                    );

                // Every analyte gets a slot for every well of every plate, before any location is
                // read, because the location mapping below throws when it cannot find a matching
                // slot. For example, two 96-well plates give each analyte 192 points.
                foreach (var analyteModel in analyteDictionary.Values)
                {
                    if (plateType == 96)
                    {
                        for (var index = 0; index < 96; ++index)
                        {
                            var analytePointModel = new AnalytePoint();
                            analytePointModel.SampleUse = SampleUseEnum.None;
                            analytePointModel.PlateId = plate.PlateId.ToString();
                            analytePointModel.Included = false;
                            analytePointModel.WellNumber = index + 1;
                            // Wells are numbered row by row with 12 columns. For example, index 13
                            // gives column 2, row 2 and letter 64+2='B', so well "B2" with
                            // WellNumber 14.
                            var wellColumnId = index % 12 + 1;
                            var wellRowId = index / 12 + 1;
                            analytePointModel.WellName =
                                $"{(char)(64 + wellRowId)}{wellColumnId}";
                            analyteModel.Points.Add(analytePointModel);
                        }
                    }
                    else if (plateType == 384)
                    {
                        for (var index = 0; index < 384; ++index)
                        {
                            var analytePointModel = new AnalytePoint();
                            analytePointModel.SampleUse = SampleUseEnum.None;
                            analytePointModel.PlateId = plate.PlateId.ToString();
                            analytePointModel.Included = false;
                            analytePointModel.WellNumber = index + 1;
                            // Same layout with 24 columns. For example, index 30 gives column 7,
                            // row 2, so well "B7" with WellNumber 31. Row 16 maps to 'P'.
                            var wellColumnId = index % 24 + 1;
                            var wellRowId = index / 24 + 1;
                            analytePointModel.WellName =
                                $"{(char)(64 + wellRowId)}{wellColumnId}";
                            analyteModel.Points.Add(analytePointModel);
                        }
                    }
                    else
                        throw new ApplicationException(
                            "Create analyte list from imported run failed, unexpected number of wells encountered (only 96 and 384 supported)."
                        );
                }

                // Fills in slots from each location's per-analyte results. The sample dictionaries
                // decide the role: standard first, then control, then unknown (or any location
                // with a dilution factor), and blank for everything else. Empty analyte names are
                // skipped.
                foreach (LocationModel location in plate.Locations)
                {
                    foreach (var analyteResult in location.LocationResults.AnalyteResults)
                    {
                        var analyteName = analyteResult.Key;
                        if (!string.IsNullOrEmpty(analyteName))
                        {
                            // Uses the same sample name, tab, analyte name key as the dictionaries
                            // built from the sample averages.
                            var tempSampleKey = location.SampleName + "\t" + analyteName;
                            if (standardSampleAnalytes.ContainsKey(tempSampleKey))
                            {
                                // The location name must match a generated well name such as "A1"
                                // on this plate. Any other form throws instead of creating a new
                                // point.
                                var analytePointModel =
                                    analyteDictionary[analyteName].Points.FirstOrDefault(
                                        x => x.WellName == location.Name && x.PlateId == plate.PlateId);
                                if (analytePointModel == null)
                                    throw new ApplicationException(
                                        $"Create analyte list from imported run failed, an unexpected well name ('{location.Name}') or plate ID ('{plate.PlateId}') was encountered.");
                                analytePointModel.SampleUse = SampleUseEnum.Standard;
                                analytePointModel.PlateId = plate.PlateId.ToString();
                                analytePointModel.WellName = location.Name;
                                analytePointModel.SampleName = location.SampleName;
                                // Expected concentration is rounded to two decimals, so 12.345 is
                                // stored as 12.35 under the default midpoint rounding. A value
                                // that does not parse is stored as null, and a negative value
                                // stops the import.
                                if (double.TryParse(standardSampleAnalytes[tempSampleKey].ToString(), out var result2))
                                {
                                    analytePointModel.ExpectedConcentration = Math.Round(result2, 2);
                                    if (analytePointModel.ExpectedConcentration < 0.0)
                                        throw new ApplicationException(
                                            $"Create analyte list from imported run failed, an unexpected 'Standard Expected Concentration' for sample '{analytePointModel.SampleName}' was encountered.");
                                }
                                else
                                    analytePointModel.ExpectedConcentration = null;

                                // double.TryParse accepts text such as NaN or Infinity, so those
                                // values are turned into null as well as text that does not parse.
                                // A missing NetMFI result also ends up as null through the
                                // null-conditional call.
                                if (double.TryParse(location
                                        .LocationResults
                                        .AnalyteResults[analyteName]
                                        .Results["NetMFI"]?.ToString(),
                                    out var result3))
                                {
                                    if (double.IsNaN(result3) || double.IsInfinity(result3))
                                        analytePointModel.NetMfi = null;
                                    else
                                        analytePointModel.NetMfi = result3;
                                }
                                else
                                    analytePointModel.NetMfi = null;

                                if (double.TryParse(location.LocationResults.AnalyteResults[analyteName].Results["Median"]?.ToString(), out var result4))
                                {
                                    if (double.IsNaN(result4) || double.IsInfinity(result4))
                                        analytePointModel.Mfi = null;
                                    else
                                        analytePointModel.Mfi = result4;
                                }
                                else
                                    analytePointModel.Mfi = null;

                                if (int.TryParse(location.LocationResults.AnalyteResults[analyteName].Results["Count"]?.ToString(), out var result6))
                                    analytePointModel.BeadCount = result6;
                                else
                                    analytePointModel.BeadCount = null;

                                // A standard takes part in fitting only when it has both an
                                // expected concentration and a median MFI.
                                analytePointModel.Included = analytePointModel.ExpectedConcentration != null &&
                                                             analytePointModel.Mfi != null;

                                // Records each distinct expected concentration (null included) in
                                // the order first seen. Standards that share a concentration later
                                // get the same group number.
                                if (!standardGroupAnalytes.ContainsKey(analyteName))
                                    standardGroupAnalytes.Add(analyteName, new List<double?>());
                                if (!standardGroupAnalytes[analyteName].Contains(analytePointModel.ExpectedConcentration))
                                    standardGroupAnalytes[analyteName].Add(analytePointModel.ExpectedConcentration);
                            }
                            else if (controlSampleAnalytes.ContainsKey(tempSampleKey))
                            {
                                // Controls are filled the same way as standards. Their group
                                // numbers come from a separate concentration list.
                                var analytePointModel = analyteDictionary[analyteName].Points.FirstOrDefault(
                                        x => x.WellName == location.Name && x.PlateId == plate.PlateId);
                                if (analytePointModel == null)
                                    throw new ApplicationException(
                                        $"Create analyte list from imported run failed, an unexpected well name ('{location.Name}') or plate ID ('{plate.PlateId}') was encountered.");

                                analytePointModel.SampleUse = SampleUseEnum.Control;
                                analytePointModel.PlateId = plate.PlateId.ToString();
                                analytePointModel.WellName = location.Name;

                                analytePointModel.SampleName = location.SampleName;

                                if (double.TryParse(controlSampleAnalytes[tempSampleKey].ToString(), out var result2))
                                {
                                    analytePointModel.ExpectedConcentration = Math.Round(result2, 2);
                                    if (analytePointModel.ExpectedConcentration < 0.0)
                                        throw new ApplicationException(
                                            $"Create analyte list from imported run failed, an unexpected 'Control Expected Concentration' for sample '{analytePointModel.SampleName}' was encountered.");
                                }
                                else
                                    analytePointModel.ExpectedConcentration = null;

                                if (double.TryParse(location.LocationResults.AnalyteResults[analyteName].Results["NetMFI"]?.ToString(),
                                    out var result3))
                                {
                                    if (double.IsNaN(result3) || double.IsInfinity(result3))
                                        analytePointModel.NetMfi = null;
                                    else
                                        analytePointModel.NetMfi = result3;
                                }
                                else
                                    analytePointModel.NetMfi = null;

                                if (double.TryParse(location.LocationResults.AnalyteResults[analyteName]
                                        .Results["Median"]?.ToString(), out var result4))
                                {
                                    if (double.IsNaN(result4) || double.IsInfinity(result4))
                                        analytePointModel.Mfi = null;
                                    else
                                        analytePointModel.Mfi = result4;
                                }
                                else
                                    analytePointModel.Mfi = null;

                                if (int.TryParse(location.LocationResults.AnalyteResults[analyteName].Results["Count"]?.ToString(), out var result6))
                                    analytePointModel.BeadCount = result6;
                                else
                                    analytePointModel.BeadCount = null;

                                // As with standards, a control is included only when both the
                                // expected concentration and the median MFI are present.
                                analytePointModel.Included = analytePointModel.ExpectedConcentration != null &&
                                    analytePointModel.Mfi != null;
                                if (!controlGroupAnalytes.ContainsKey(analyteName))
                                    controlGroupAnalytes.Add(analyteName, new List<double?>());
                                if (!controlGroupAnalytes[analyteName].Contains(analytePointModel.ExpectedConcentration))
                                    controlGroupAnalytes[analyteName].Add(analytePointModel.ExpectedConcentration);
                            }
                            else if (unknownSampleAnalytes.ContainsKey(tempSampleKey) ||
                                     !string.IsNullOrEmpty(location.DilutionFactor))
                            {
                                // This branch is reached either for a classified unknown or for
                                // any location with a dilution factor that matched neither
                                // standards nor controls.
                                var analytePointModel =
                                    analyteDictionary[analyteName].Points.FirstOrDefault(
                                        x => x.WellName == location.Name && x.PlateId == plate.PlateId);
                                if (analytePointModel == null)
                                    throw new ApplicationException(
                                        $"Create analyte list from imported run failed, an unexpected well name ('{location.Name}') or plate ID ('{plate.PlateId}') was encountered.");
                                analytePointModel.SampleUse = SampleUseEnum.Unknown;
                                analytePointModel.PlateId = plate.PlateId.ToString();
                                analytePointModel.WellName = location.Name;
                                // The dilution factor is rounded to two decimals, so "2.004"
                                // becomes 2.0. Values below 1, such as "0.5", stop the import, and
                                // text that does not parse is stored as null.
                                if (location.DilutionFactor != null && double.TryParse(location.DilutionFactor,
                                    out var result1))
                                {
                                    analytePointModel.DilutionFactor = Math.Round(result1, 2);
                                    if (analytePointModel.DilutionFactor < 1.0)
                                        throw new ApplicationException(
                                            $"Create analyte list from imported run failed, an invalid 'Dilution Factor' for well name ('{location.Name}') and plate ID ('{plate.PlateId}') was encountered.");
                                }
                                else
                                    analytePointModel.DilutionFactor = null;

                                analytePointModel.SampleName = location.SampleName;

                                if (double.TryParse(
                                    location.LocationResults.AnalyteResults[analyteName].Results["NetMFI"]?.ToString(),
                                    out var result3))
                                {
                                    if (double.IsNaN(result3) || double.IsInfinity(result3))
                                        analytePointModel.NetMfi = null;
                                    else
                                        analytePointModel.NetMfi = result3;
                                }
                                else
                                    analytePointModel.NetMfi = null;

                                if (double.TryParse(
                                location.LocationResults.AnalyteResults[analyteName].Results["Median"]?.ToString(), out var result4))
                                {
                                    if (double.IsNaN(result4) || double.IsInfinity(result4))
                                        analytePointModel.Mfi = null;
                                    else
                                        analytePointModel.Mfi = result4;
                                }
                                else
                                    analytePointModel.Mfi = null;

                                if (int.TryParse(location.LocationResults.AnalyteResults[analyteName].Results["Count"]?.ToString(), out var result6))
                                    analytePointModel.BeadCount = result6;
                                else
                                    analytePointModel.BeadCount = null;

                                // Unknowns have no expected concentration, so only a median MFI is
                                // needed for inclusion.
                                analytePointModel.Included = analytePointModel.Mfi != null;

                                // Unknowns are grouped by sample name and dilution factor
                                // together. For example, sample S1 at dilutions 2 and 4 forms two
                                // groups, and a null factor adds nothing after the tab.
                                var unknownGroupKey = $"{analytePointModel.SampleName}\t{analytePointModel.DilutionFactor}";
                                if (!unknownGroupAnalytes.ContainsKey(analyteName))
                                    unknownGroupAnalytes.Add(analyteName, new List<string>());
                                if (!unknownGroupAnalytes[analyteName].Contains(unknownGroupKey))
                                    unknownGroupAnalytes[analyteName].Add(unknownGroupKey);
                            }
                            else
                            {
                                // Any location not matched above is treated as a blank. Blanks
                                // have no expected concentration or dilution factor and are
                                // included when a median MFI exists.
                                var analytePointModel =
                                    analyteDictionary[analyteName].Points.FirstOrDefault(
                                        x => x.WellName == location.Name && x.PlateId == plate.PlateId);
                                if (analytePointModel == null)
                                    throw new ApplicationException(
                                        $"Create analyte list from imported run failed, an unexpected well name ('{location.Name}') or plate ID ('{plate.PlateId}') was encountered.");
                                analytePointModel.SampleUse = SampleUseEnum.Blank;
                                analytePointModel.PlateId = plate.PlateId.ToString();
                                analytePointModel.WellName = location.Name;
                                analytePointModel.SampleName = location.SampleName;
                                analytePointModel.ExpectedConcentration = null;
                                if (double.TryParse(location.LocationResults.AnalyteResults[analyteName].Results["NetMFI"]?.ToString(),
                                    out var result3))
                                {
                                    if (double.IsNaN(result3) || double.IsInfinity(result3))
                                        analytePointModel.NetMfi = null;
                                    else
                                        analytePointModel.NetMfi = result3;
                                }
                                else
                                    analytePointModel.NetMfi = null;

                                if (double.TryParse(
                                    location.LocationResults.AnalyteResults[analyteName].Results["Median"]?.ToString(),
                                    out var result5))
                                {
                                    if (double.IsNaN(result5) || double.IsInfinity(result5))
                                        analytePointModel.Mfi = null;
                                    else
                                        analytePointModel.Mfi = result5;
                                }
                                else
                                    analytePointModel.Mfi = null;

                                if (int.TryParse(location.LocationResults.AnalyteResults[analyteName].Results["Count"]?.ToString(), out var result7))
                                    analytePointModel.BeadCount = result7;
                                else
                                    analytePointModel.BeadCount = null;
                                analytePointModel.DilutionFactor = null;
                                analytePointModel.Included = analytePointModel.Mfi != null;
                            }
                        }
                    }
                }
            }

            // Group numbers are the 1-based position of each point's key in its analyte's list for
            // that role. Points still marked None from slot creation keep their existing group
            // number.
            foreach (var analyte in analyteDictionary.Values)
            {
                var index = 0;
                var count = analyte.Points.Count;
                while (index < count)
                {
                    var analytePoint = analyte.Points[index];
                    switch (analytePoint.SampleUse)
                    {
                        case SampleUseEnum.Blank:
                            // All blanks share group 0, which puts them before numbered groups
                            // when sorted.
                            analytePoint.GroupNumber = 0;
                            break;
                        case SampleUseEnum.Standard:
                            // For example, if the standard concentrations were first seen as 100,
                            // 50, 100, the list is [100, 50], so those points get groups 1, 2 and
                            // 1.
                            if (standardGroupAnalytes.ContainsKey(analyte.AnalyteName))
                                analytePoint.GroupNumber =
                                    standardGroupAnalytes[analyte.AnalyteName].IndexOf(analytePoint.ExpectedConcentration) +
                                    1;
                            break;
                        case SampleUseEnum.Control:
                            if (controlGroupAnalytes.ContainsKey(analyte.AnalyteName))
                                analytePoint.GroupNumber =
                                    controlGroupAnalytes[analyte.AnalyteName].IndexOf(analytePoint.ExpectedConcentration) +
                                    1;
                            break;
                        case SampleUseEnum.Unknown:
                            if (unknownGroupAnalytes.ContainsKey(analyte.AnalyteName))
                            {
                                // Rebuilds the same sample name and dilution key used when the
                                // groups were recorded, so the lookup finds that entry.
                                var str = $"{analytePoint.SampleName}\t{analytePoint.DilutionFactor}";
                                analytePoint.GroupNumber =
                                    unknownGroupAnalytes[analyte.AnalyteName].IndexOf(str) + 1;
                            }
                            break;
                    }
                    ++index;
                }

                // Sorts by role in enum order, then group, sample name, plate id and well number.
                // It is assigned through the Points setter, so the item handler moves to the
                // sorted collection.
                analyte.Points = new FullyObservableCollection<AnalytePoint>((from a in analyte.Points
                                                                              orderby a.SampleUse,
                                                                                  a.GroupNumber,
                                                                                  a.SampleName,
                                                                                  a.PlateId,
                                                                                  a.WellNumber
                                                                              select a));
                // Runs background, curve and LOQ for assay set "1" using the flags set when the
                // model was created. Outlier removal is skipped because that flag is not set here.
                analyte.PerformCalculations();
            }

            // Returns every model built for the run's distinct analyte names. Each one is already
            // populated and calculated.
            return new FullyObservableCollection<AnalyteModel>(analyteDictionary.Values);
        }
    }
}
