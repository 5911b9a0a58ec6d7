/*
 * Holds one sample row of a multi-analyte result: plate, well, sample and group identity, a
 * three-state inclusion flag, one AnalytePoint per analyte, and optionally child rows in
 * Replicates. A row with replicates is filled in from them by position. For each analyte index,
 * the AnalytePoint at that index in every replicate is read, and the combined value is written
 * into this row's AnalytePoint at the same index. Every replicate must therefore carry at least as
 * many analyte points as this row. UpdateFromReplicates drives the full refresh, and the other
 * Update...FromReplicates methods recompute one field at a time.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Jaldevan.Core;
using Obnodex.Core.DataClasses;

namespace Obnodex.Results.Models
{
    /// <summary>
    /// Setters report changes through ViewModelBase's NotifyOnPropertyChanging and
    /// NotifyOnPropertyChanged. Included, AnalytePoints, Replicates and IsExpanded also raise the
    /// changing event before the field is written.
    /// </summary>
    public class MultiAnalytePoint:ViewModelBase
    {
        #region Private variable declarations

        private SampleUseEnum _sampleUse;
        private string _wellName;
        private int _wellNumber;
        private string _sampleName;
        private int _assaySet;
        private ObservableCollection<MultiAnalytePoint> _replicates;
        private FullyObservableCollection<AnalytePoint> _analytePoints;
        /// <summary>
        /// Three-state flag. The update methods below write null when the rows they read disagree,
        /// hold null themselves, or are absent.
        /// </summary>
        private bool? _included;
        private int? _includedCount;
        private string _plateId;
        private int? _groupNumber;
        /// <summary>
        /// Cached sort key, recomputed from _sampleUse and _groupNumber whenever either of their
        /// setters changes a value.
        /// </summary>
        private int _sampleUseSortValue;

        #endregion
        #region public property declaration

        /// <summary>
        /// Plain auto-property with no notification; IsExpanded reads it to decide whether to push
        /// expansion down to the replicates.
        /// </summary>
        public bool IsAggregate { get; set; }

        private bool _isExpanded;
        /// <summary>
        /// This setter has no equality check, unlike the others, so assigning the current value
        /// still raises both events and propagates again to the replicates.
        /// </summary>
        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                NotifyOnPropertyChanging("IsExpanded");
                _isExpanded = value;

                // Only an aggregate row pushes the value down, and only to replicates that are not
                // aggregates themselves; a non-aggregate row never touches its own Replicates.
                if (Replicates != null && IsAggregate)
                {
                    foreach (var mat in Replicates)
                    {
                        if (!mat.IsAggregate)
                        {
                            mat.IsExpanded = value;
                        }
                    }
                }

                NotifyOnPropertyChanged("IsExpanded");
            }
        }

        #endregion
        #region public constructor

        /// <summary>
        /// Both collections start empty rather than null, so AnalytePoints.Count and a foreach over
        /// Replicates work on a fresh instance; the public setters can still assign null later.
        /// </summary>
        public MultiAnalytePoint()
        {
            _replicates = new ObservableCollection<MultiAnalytePoint>();
            _analytePoints = new FullyObservableCollection<AnalytePoint>();
        }

        #endregion

        #region public AssaySet

        public int AssaySet
        {
            get => _assaySet;
            set
            {
                if (_assaySet != value)
                {
                    _assaySet = value;
                    NotifyOnPropertyChanged("AssaySet");
                }
            }
        }

        #endregion public AssaySet

        #region public SampleName

        public string SampleName
        {
            get => _sampleName;
            set
            {
                if (_sampleName != value)
                {
                    _sampleName = value;
                    NotifyOnPropertyChanged("SampleName");
                }
            }
        }

        #endregion public SampleName

        #region public SampleUse

        public SampleUseEnum SampleUse
        {
            get => _sampleUse;
            set
            {
                if (_sampleUse != value)
                {
                    _sampleUse = value;
                    // The field is written before RefreshSampleUseSortValue runs because that
                    // method reads _sampleUse; as a result, the SampleUseSortValue notification
                    // fires before the SampleUse one.
                    RefreshSampleUseSortValue();
                    NotifyOnPropertyChanged("SampleUse");
                }
            }
        }

        #endregion public SampleUse

        #region public PlateId

        public string PlateId
        {
            get => _plateId;
            set
            {
                if (_plateId != value)
                {
                    _plateId = value;
                    NotifyOnPropertyChanged("PlateId");
                }
            }
        }

        #endregion public PlateId

        #region public WellName

        public string WellName
        {
            get => _wellName;
            set
            {
                if (_wellName != value)
                {
                    _wellName = value;
                    NotifyOnPropertyChanged("WellName");
                }
            }
        }

        #endregion public WellName

        #region public WellNumber

        public int WellNumber
        {
            get => _wellNumber;
            set
            {
                if (_wellNumber != value)
                {
                    _wellNumber = value;
                    NotifyOnPropertyChanged("WellNumber");
                }
            }
        }

        #endregion public WellNumber

        #region public Included
        public bool? Included
        {
            get => _included;
            set
            {
                if (_included != value)
                {
                    NotifyOnPropertyChanging("Included");
                    _included = value;
                    NotifyOnPropertyChanged("Included");
                }
            }
        }

        #endregion public Included

        #region public IncludedCount

        public int? IncludedCount
        {
            get => _includedCount;
            set
            {
                if (_includedCount != value)
                {
                    _includedCount = value;
                    NotifyOnPropertyChanged("IncludedCount");
                }
            }
        }

        #endregion public IncludedCount

        #region public GroupNumber

        public int? GroupNumber
        {
            get => _groupNumber;
            set
            {
                if (_groupNumber != value)
                {
                    _groupNumber = value;
                    // Same ordering as in SampleUse: _groupNumber must already hold the new value
                    // when the sort key is recomputed.
                    RefreshSampleUseSortValue();
                    NotifyOnPropertyChanged("GroupNumber");
                }
            }
        }

        #endregion public GroupNumber

        #region public SampleUseSortValue

        /// <summary>
        /// Callers can overwrite this key directly, but the next change to SampleUse or GroupNumber
        /// recomputes it and replaces their value.
        /// </summary>
        public int SampleUseSortValue
        {
            get => _sampleUseSortValue;
            set
            {
                if (_sampleUseSortValue != value)
                {
                    _sampleUseSortValue = value;
                    NotifyOnPropertyChanged("SampleUseSortValue");
                }
            }
        }

        #endregion public SampleUseSortValue

        /// <summary>
        /// Counts analyte points whose Included equals this row's Included using nullable equality,
        /// so a null row counts its null points; e.g. row true with points true, false, true gives
        /// 2. The count is recomputed on each read, and no setter here raises a change notification
        /// for it.
        /// </summary>
        public int AnalytePointsIncludeMatchMultiAnalyteIncludeCount => AnalytePoints.Where(ap => ap.Included == Included).Count();

        #region public analyte points

        public FullyObservableCollection<AnalytePoint> AnalytePoints
        {
            get => _analytePoints;
            set
            {
                if (_analytePoints != value)
                {
                    NotifyOnPropertyChanging("AnalytePoints");
                    _analytePoints = value;
                    NotifyOnPropertyChanged("AnalytePoints");
                }
            }
        }

        public ObservableCollection<MultiAnalytePoint> Replicates
        {
            get => _replicates;
            set
            {
                if (_replicates != value)
                {
                    NotifyOnPropertyChanging("Replicates");
                    _replicates = value;
                    NotifyOnPropertyChanged("Replicates");
                }
            }
        }
        #endregion

        #region Functions

        /// <summary>
        /// The loop bound is this row's own point count, so with no analyte points the identity
        /// fields keep their old values and only Included and IncludedCount are refreshed.
        /// </summary>
        public void UpdateFromReplicates()
        {
            var numberOfAnalytePoints = AnalytePoints.Count;
            for (var i = 0; i < numberOfAnalytePoints; i++)
            {
                UpdateAnalytePointFromReplicates(i);

                if (i == 0)
                {
                    // Identity is taken from the first point only after index 0 has been
                    // aggregated. SampleUse and GroupNumber go through their setters, so the sort
                    // key is recomputed here as well.
                    AssaySet = AnalytePoints[0].AssaySet;
                    SampleName = AnalytePoints[0].SampleName;
                    SampleUse = AnalytePoints[0].SampleUse;
                    PlateId = AnalytePoints[0].PlateId;
                    WellName = AnalytePoints[0].WellName;
                    WellNumber = AnalytePoints[0].WellNumber;
                    GroupNumber = AnalytePoints[0].GroupNumber;
                }
            }

            UpdateIncludedAndCountFromReplicates();
        }

        /// <summary>
        /// Included becomes the shared value when every replicate's Included is equal and non-null,
        /// and null otherwise. IncludedCount counts replicates whose Included is true or null.
        /// Examples: true, true, false gives null and 2; null, true gives null and 2; no replicates
        /// gives null and 0.
        /// </summary>
        public void UpdateIncludedAndCountFromReplicates()
        {

            bool? trueAssay = null;
            var firstAnalyte = true;
            var trueReplicates = 0;

            foreach (var replicate in Replicates)
            {
                if (!replicate.Included.HasValue || replicate.Included.Value)
                {
                    trueReplicates++;
                }

                if (firstAnalyte)
                {
                    // The first replicate seeds the result even when its value is null. Once the
                    // result is null, the else-if stops checking, so null is final.
                    trueAssay = replicate.Included;
                    firstAnalyte = false;
                }
                else if (trueAssay.HasValue)
                {
                    if (replicate.Included.HasValue)
                    {
                        if (replicate.Included.Value != trueAssay.Value)
                        {
                            trueAssay = null;
                        }
                    }
                    else
                    {
                        trueAssay = null;
                    }
                }
            }

            Included = trueAssay;
            IncludedCount = trueReplicates;
        }

        /// <summary>
        /// analytes is read in step with AnalytePoints by position and needs at least as many
        /// entries. Points whose analyte is not Included are skipped. Included becomes the common
        /// value of the remaining points, or null if they disagree, if any is null, or if none
        /// remain. IncludedCount is left unchanged.
        /// </summary>
        public void UpdateIncludedFromAnalytePoints(List<AnalyteModel> analytes)
        {
            bool? trueAssay = null;
            var first = true;
            int i = 0;
            foreach (var analytePoint in AnalytePoints)
            {
                if (analytes[i++].Included)
                {
                    if (first)
                    {
                        trueAssay = analytePoint.Included;
                        first = false;
                    }
                    else if (trueAssay.HasValue)
                    {
                        if (analytePoint.Included.HasValue)
                        {
                            if (analytePoint.Included.Value != trueAssay.Value)
                            {
                                trueAssay = null;
                            }
                        }
                        else
                        {
                            trueAssay = null;
                        }
                    }
                }
            }

            Included = trueAssay;
        }

        /// <summary>
        /// Gathers the point at this index from each replicate, in Replicates order, and passes
        /// them with this row's point to AnalytePoint.UpdateAggregateFromReplicates. An index past
        /// the end of any replicate's list throws.
        /// </summary>
        public void UpdateAnalytePointFromReplicates(int analytePointIndex)
        {
            var replicateAnalyte = new List<AnalytePoint>();
            foreach (var replicate in Replicates)
            {
                replicateAnalyte.Add(replicate.AnalytePoints[analytePointIndex]);
            }

            AnalytePoint.UpdateAggregateFromReplicates(AnalytePoints[analytePointIndex], replicateAnalyte);
        }

        /// <summary>
        /// A null or empty Replicates clears both values. Otherwise only analyte points whose
        /// Included is exactly true contribute; null and false are skipped, unlike IncludedCount,
        /// where null counts. The array may contain null concentrations or be empty, and Statistics
        /// decides the resulting mean and CV.
        /// </summary>
        public void UpdateAnalytePointConcentrationAndCvFromReplicates(int analytePointIndex)
        {
            if (Replicates == null || Replicates.Count == 0)
            {
                AnalytePoints[analytePointIndex].Concentration = null;
                AnalytePoints[analytePointIndex].ConcentrationCvPercent = null;
                return;
            }

            var concentrations = new List<double?>();
            foreach (var replicate in Replicates)
            {
                var analyte = replicate.AnalytePoints[analytePointIndex];
                if (analyte.Included.HasValue)
                {
                    if (analyte.Included.Value)
                    {
                        concentrations.Add(analyte.Concentration);
                    }
                }
            }

            AnalytePoints[analytePointIndex].Concentration = Statistics.CalcMean(concentrations.ToArray());
            AnalytePoints[analytePointIndex].ConcentrationCvPercent = Statistics.CalcCvPercentSample(concentrations.ToArray());
        }

        /// <summary>
        /// Same filter as the concentration update: only analyte points with Included true feed the
        /// mean, and no CV is produced.
        /// </summary>
        public void UpdateAnalytePointBackfitConcentrationFromReplicates(int analytePointIndex)
        {
            if (Replicates == null || Replicates.Count == 0)
            {
                AnalytePoints[analytePointIndex].BackfitConcentration = null;
                return;
            }

            var backfitConcentrations = new List<double?>();
            foreach (var replicate in Replicates)
            {
                var analyte = replicate.AnalytePoints[analytePointIndex];
                if (analyte.Included.HasValue)
                {
                    if (analyte.Included.Value)
                    {
                        backfitConcentrations.Add(analyte.BackfitConcentration);
                    }
                }
            }
            AnalytePoints[analytePointIndex].BackfitConcentration = Statistics.CalcMean(backfitConcentrations.ToArray());
        }

        /// <summary>
        /// Filters on the replicate row's Included rather than the analyte point's, and drops blank
        /// statuses. Distinct keeps first-seen order, so X, Y, X gives "X,Y"; if nothing remains,
        /// the status is null.
        /// </summary>
        public void UpdateAnalytePointConcentrationStatusFromReplicates(int analytePointIndex)
        {
            if (Replicates == null || Replicates.Count == 0)
            {
                AnalytePoints[analytePointIndex].ConcentrationStatus = null;
                return;
            }

            var statuses = new List<string>();
            foreach (var replicate in Replicates)
            {
                var analyte = replicate.AnalytePoints[analytePointIndex];
                if (replicate.Included.HasValue)
                {
                    if (replicate.Included.Value)
                    {
                        if (!string.IsNullOrWhiteSpace(analyte.ConcentrationStatus))
                        {
                            statuses.Add(analyte.ConcentrationStatus);
                        }
                    }
                }
            }

            if (statuses.Count > 0)
            {
                var distinctStatuses = statuses.Distinct();
                AnalytePoints[analytePointIndex].ConcentrationStatus = string.Join(',', distinctStatuses.ToArray());
                return;
            }

            AnalytePoints[analytePointIndex].ConcentrationStatus = null;
        }

        /// <summary>
        /// Same pattern as the concentration update, applied to NetMfi: mean and sample CV over
        /// analyte points with Included true.
        /// </summary>
        public void UpdateAnalytePointNetMfiAndCvFromReplicates(int analytePointIndex)
        {
            if (Replicates == null || Replicates.Count == 0)
            {
                AnalytePoints[analytePointIndex].NetMfi = null;
                AnalytePoints[analytePointIndex].NetMfiCvPercent = null;
                return;
            }

            var mfis = new List<double?>();
            foreach (var replicate in Replicates)
            {
                var analyte = replicate.AnalytePoints[analytePointIndex];
                if (analyte.Included.HasValue)
                {
                    if (analyte.Included.Value)
                    {
                        mfis.Add(analyte.NetMfi);
                    }
                }
            }

            AnalytePoints[analytePointIndex].NetMfi = Statistics.CalcMean(mfis.ToArray()); ;
            AnalytePoints[analytePointIndex].NetMfiCvPercent = Statistics.CalcCvPercentSample(mfis.ToArray());
        }

        /// <summary>
        /// Mean RecoveryPercent over analyte points with Included true; cleared when there are no
        /// replicates.
        /// </summary>
        public void UpdateAnalytePointRecoveriesFromReplicates(int analytePointIndex)
        {
            if (Replicates == null || Replicates.Count == 0)
            {
                AnalytePoints[analytePointIndex].RecoveryPercent = null;
                return;
            }

            var recoveries = new List<double?>();
            foreach (var replicate in Replicates)
            {
                var analyte = replicate.AnalytePoints[analytePointIndex];
                if (analyte.Included.HasValue)
                {
                    if (analyte.Included.Value)
                    {
                        recoveries.Add(analyte.RecoveryPercent);
                    }
                }
            }

            AnalytePoints[analytePointIndex].RecoveryPercent = Statistics.CalcMean(recoveries.ToArray());

        }

        /// <summary>
        /// Joins the distinct non-blank names of all replicates in first-seen order, regardless of
        /// Included; e.g. A, B, A gives "A,B". A null collection, no replicates, or only blank
        /// names gives null.
        /// </summary>
        public void UpdateSampleNameFromReplicates()
        {
            if (Replicates == null || Replicates.Count == 0)
            {
                SampleName = null;
                return;
            }

            var names = new List<string>();
            foreach (var replicate in Replicates)
            {
                if (!string.IsNullOrWhiteSpace(replicate.SampleName))
                {
                    names.Add(replicate.SampleName);
                }

            }

            if (names.Count() > 0)
            {
                var distinctNames = names.Distinct();
                SampleName = string.Join(',', distinctNames.ToArray());
                return;
            }

            SampleName = null;
        }

        /// <summary>
        /// Keeps the dilution factor only when every included analyte point agrees on it, compared
        /// exactly: 2, 2 gives 2; 2, 4 gives null. If all included points hold null, the single
        /// distinct value is null, and no included points also gives null.
        /// </summary>
        public void UpdateAnalytePointDilutionFactorFromReplicates(int analytePointIndex)
        {
            if (Replicates == null || Replicates.Count == 0)
            {
                AnalytePoints[analytePointIndex].DilutionFactor = null;
                return;
            }

            var recoveries = new List<double?>();
            foreach (var replicate in Replicates)
            {
                var analyte = replicate.AnalytePoints[analytePointIndex];
                if (analyte.Included.HasValue)
                {
                    if (analyte.Included.Value)
                    {
                        recoveries.Add(analyte.DilutionFactor);
                    }
                }
            }

            if (recoveries.Count() > 0)
            {
                var distinctRecoveries = recoveries.Distinct();
                if (distinctRecoveries.Count() == 1)
                {
                    AnalytePoints[analytePointIndex].DilutionFactor = distinctRecoveries.First();                    
                }
                else
                {
                    AnalytePoints[analytePointIndex].DilutionFactor = null;                    
                }
            }
            else
            {
                AnalytePoints[analytePointIndex].DilutionFactor = null;
            }
        }

        /// <summary>
        /// Uses every replicate regardless of Included, and keeps the value only if all replicates
        /// agree. The list is never empty here, because one entry is added per replicate and the
        /// empty case has already returned.
        /// </summary>
        public void UpdateAnalytePointExpectedConcentrationFromReplicates(int analytePointIndex)
        {
            if (Replicates == null || Replicates.Count == 0)
            {
                AnalytePoints[analytePointIndex].ExpectedConcentration = null;
                return;
            }

            var expectedConcentrations = new List<double?>();
            foreach (var replicate in Replicates)
            {
                var analyte = replicate.AnalytePoints[analytePointIndex];                
                expectedConcentrations.Add(analyte.ExpectedConcentration);                
            }

            if (expectedConcentrations.Count() > 0)
            {
                var distinctConcentrations = expectedConcentrations.Distinct();
                if (distinctConcentrations.Count() == 1)
                {
                    AnalytePoints[analytePointIndex].ExpectedConcentration = distinctConcentrations.First();
                }
                else
                {
                    AnalytePoints[analytePointIndex].ExpectedConcentration = null;
                }
            }
            else
            {
                AnalytePoints[analytePointIndex].ExpectedConcentration = null;
            }
        }

        #endregion

        #region Private functions
        /// <summary>
        /// Assigns through the SampleUseSortValue setter, so a notification is raised only when the
        /// computed key actually changes.
        /// </summary>
        private void RefreshSampleUseSortValue()
        {
            SampleUseSortValue = AnalytePoint.CalcSampleUseSortValue(_sampleUse, _groupNumber);
        }
        #endregion
    }      
}
