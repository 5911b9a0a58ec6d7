/*
 * Models one measured analyte well, or an aggregate that summarizes a group of replicate wells, as
 * a view model that raises change notifications. Setting a raw input such as SampleUse,
 * BackfitConcentration, ExpectedConcentration or DilutionFactor runs private Refresh methods.
 * These rebuild the tooltip, the role-specific included concentrations, RecoveryPercent,
 * Concentration and the sort key, but aggregates skip the recovery and concentration steps.
 * Aggregates keep their members in Replicates and are recomputed either all at once by
 * UpdateAggregateFromReplicates or one field at a time by the Update...FromReplicates methods,
 * most of which read only replicates whose Included is true. ActiveFieldType chooses one field
 * that ActiveFieldValue mirrors, and CalculateBackground sets NetMfi for a whole collection from
 * its included blanks.
 */
using Jaldevan.Core;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json.Serialization;

namespace Obnodex.Core.DataClasses
{
    /// <summary>
    /// Each setter returns early when the new value equals the backing field, so assigning the same
    /// value to a value-typed or string property triggers no recomputation and no notification.
    /// </summary>
    public class AnalytePoint : ViewModelBase
    {

        /// <summary>
        /// A plain well: not an aggregate, with an empty Replicates collection, and with AssaySet
        /// starting at 1 instead of the field's default of 0.
        /// </summary>
        public AnalytePoint()
        {
            IsAggregate = false;
            _replicates = new ObservableCollection<AnalytePoint>();
            AssaySet = 1;
        }
        /// <summary>
        /// Builds an aggregate seeded from one replicate's grouping fields. Measured values stay
        /// unset until an Update...FromReplicates call fills them. With addReplicate false, the
        /// seed point serves only as a template and Replicates starts empty.
        /// </summary>
        public AnalytePoint(AnalytePoint replicate, bool addReplicate)
        {
            // IsAggregate is set before the copies below because the SampleUse and DilutionFactor
            // setters call RefreshRecoveryPercent and RefreshConcentration, and those return early
            // for aggregates, so copying the seed leaves RecoveryPercent and Concentration
            // untouched.
            IsAggregate = true;
            _replicates = new ObservableCollection<AnalytePoint>();
            AssaySet = replicate.AssaySet;
            SampleName = replicate.SampleName;
            SampleUse = replicate.SampleUse;
            ExpectedConcentration = replicate.ExpectedConcentration;
            GroupNumber = replicate.GroupNumber;
            DilutionFactor = replicate.DilutionFactor;
            // Copied after SampleUse, ExpectedConcentration and DilutionFactor, so the
            // RefreshActiveFieldValue that this setter triggers reads the values already copied
            // from the seed.
            ActiveFieldType = replicate.ActiveFieldType;
            if (addReplicate)
            {
                _replicates.Add(replicate);
            }
        }
        /// <summary>
        /// Decides whether RecoveryPercent and Concentration are derived on this point (false) or
        /// left to replicate aggregation (true), and whether IsExpanded cascades to Replicates.
        /// </summary>
        public bool IsAggregate { get; set; }
        /// <summary>
        /// On an aggregate, a change of expansion is pushed to each direct replicate that is not
        /// itself an aggregate; nested aggregates keep their own state. The Changing notice fires
        /// before the field changes, and the Changed notice fires only after the cascade.
        /// </summary>
        public bool IsExpanded
        {
            get
            {
                return _isExpanded;
            }
            set
            {
                if (_isExpanded != value)
                {
                    NotifyOnPropertyChanging("IsExpanded");
                    _isExpanded = value;
                    if (Replicates != null && IsAggregate)
                    {
                        foreach (AnalytePoint point in this.Replicates)
                        {
                            if (!point.IsAggregate)
                            {
                                point.IsExpanded = value;
                            }
                        }
                    }
                    NotifyOnPropertyChanged("IsExpanded");
                }
            }
        }

        /// <summary>
        /// Concatenates the three parts with no separator, so PlateId "P1", a Standard use and
        /// group 3 give "P1Standard3"; a null plate or group contributes an empty string.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0}{1}{2}", this.PlateId, this.SampleUse, this.GroupNumber);
        }
        /// <summary>
        /// Changing the role re-derives everything that depends on it: which included-concentration
        /// slot is filled, whether recovery is computed (standards and controls only), whether
        /// Concentration is scaled by the dilution (unknowns) or cleared (blanks), and the sort
        /// key.
        /// </summary>
        public SampleUseEnum SampleUse
        {
            get
            {
                return _sampleUse;
            }
            set
            {
                if (_sampleUse != value)
                {
                    _sampleUse = value;
                    RefreshToolTip();
                    RefreshIncludedConcentrations();
                    RefreshRecoveryPercent();
                    RefreshConcentration();
                    RefreshSampleUseSortValue();
                    NotifyOnPropertyChanged("SampleUse");
                }
            }
        }
        /// <summary>
        /// Feeds RecoveryPercent and the included expected-concentration slots. Concentration does
        /// not depend on it, so RefreshConcentration is not called here.
        /// </summary>
        public double? ExpectedConcentration
        {
            get
            {
                return _expectedConcentration;
            }
            set
            {
                if (_expectedConcentration != value)
                {
                    _expectedConcentration = value;
                    RefreshToolTip();
                    RefreshIncludedConcentrations();
                    RefreshRecoveryPercent();
                    NotifyOnPropertyChanged("ExpectedConcentration");
                    // Repeated across the setters: when this field is the one ActiveFieldType
                    // selects, ActiveFieldValue is updated too, so a bound display follows the
                    // change without the field being re-selected.
                    if (_activeFieldType == FieldEnum.ExpectedConcentration)
                    {
                        ActiveFieldValue = _expectedConcentration;
                    }
                }
            }
        }
        /// <summary>
        /// Written only by RefreshIncludedConcentrations, and non-null only while the point is an
        /// included Standard; the private setter keeps outside code from writing it.
        /// </summary>
        public double? IncludedStandardExpectedConcentration
        {
            get
            {
                return _includedStandardExpectedConcentration;
            }
            private set
            {
                if (_includedStandardExpectedConcentration != value)
                {
                    _includedStandardExpectedConcentration = value;
                    NotifyOnPropertyChanged("IncludedStandardExpectedConcentration");
                }
            }
        }
        /// <summary>
        /// Holds the backfit value under the same rule: non-null only for an included Standard.
        /// </summary>
        public double? IncludedStandardObservedConcentration
        {
            get
            {
                return _includedStandardObservedConcentration;
            }
            private set
            {
                if (_includedStandardObservedConcentration != value)
                {
                    _includedStandardObservedConcentration = value;
                    NotifyOnPropertyChanged("IncludedStandardObservedConcentration");
                }
            }
        }
        /// <summary>
        /// Non-null only while the point is an included Control; it is filled from
        /// ExpectedConcentration.
        /// </summary>
        public double? IncludedControlExpectedConcentration
        {
            get
            {
                return _includedControlExpectedConcentration;
            }
            private set
            {
                if (_includedControlExpectedConcentration != value)
                {
                    _includedControlExpectedConcentration = value;
                    NotifyOnPropertyChanged("IncludedControlExpectedConcentration");
                }
            }
        }
        /// <summary>
        /// Non-null only while the point is an included Control; it is filled from
        /// BackfitConcentration.
        /// </summary>
        public double? IncludedControlObservedConcentration
        {
            get
            {
                return _includedControlObservedConcentration;
            }
            private set
            {
                if (_includedControlObservedConcentration != value)
                {
                    _includedControlObservedConcentration = value;
                    NotifyOnPropertyChanged("IncludedControlObservedConcentration");
                }
            }
        }
        /// <summary>
        /// On a plain point this value drives Concentration, RecoveryPercent and the included
        /// slots. On an aggregate it comes from the included replicates, and the Concentration and
        /// recovery derivations are skipped.
        /// </summary>
        public double? BackfitConcentration
        {
            get
            {
                return _backfitConcentration;
            }
            set
            {
                if (_backfitConcentration != value)
                {
                    _backfitConcentration = value;
                    RefreshToolTip();
                    RefreshIncludedConcentrations();
                    RefreshRecoveryPercent();
                    RefreshConcentration();
                    NotifyOnPropertyChanged("BackfitConcentration");
                }
            }
        }
        /// <summary>
        /// Set by RefreshConcentration on plain points and by replicate aggregation on aggregates.
        /// It triggers no further recomputation, and on a plain point a direct assignment is
        /// overwritten the next time BackfitConcentration, DilutionFactor or SampleUse changes.
        /// </summary>
        public double? Concentration
        {
            get
            {
                return _concentration;
            }
            set
            {
                if (_concentration != value)
                {
                    _concentration = value;
                    NotifyOnPropertyChanged("Concentration");
                    if (_activeFieldType == FieldEnum.Concentration)
                    {
                        ActiveFieldValue = _concentration;
                    }
                }
            }
        }
        /// <summary>
        /// Non-null only while the point is an included Unknown; it holds the undiluted backfit
        /// value.
        /// </summary>
        public double? IncludedUnknownBackfitConcentration
        {
            get
            {
                return _includedUnknownBackfitConcentration;
            }
            private set
            {
                if (_includedUnknownBackfitConcentration != value)
                {
                    _includedUnknownBackfitConcentration = value;
                    NotifyOnPropertyChanged("IncludedUnknownBackfitConcentration");
                }
            }
        }
        /// <summary>
        /// On a plain point this is recalculated whenever SampleUse, ExpectedConcentration or
        /// BackfitConcentration changes, which replaces any value assigned directly.
        /// </summary>
        public double? RecoveryPercent
        {
            get
            {
                return _recoveryPercent;
            }
            set
            {
                if (_recoveryPercent != value)
                {
                    _recoveryPercent = value;
                    NotifyOnPropertyChanged("RecoveryPercent");
                    if (_activeFieldType == FieldEnum.RecoveryPercent)
                    {
                        ActiveFieldValue = _recoveryPercent;
                    }
                }
            }
        }
        /// <summary>
        /// Written by CalculateBackground as Mfi minus the mean of the included blanks, or by
        /// aggregation. Changing Mfi does not update it.
        /// </summary>
        public double? NetMfi
        {
            get
            {
                return _netMfi;
            }
            set
            {
                if (_netMfi != value)
                {
                    _netMfi = value;
                    RefreshToolTip();
                    NotifyOnPropertyChanged("NetMfi");
                    if (_activeFieldType == FieldEnum.NetMfi)
                    {
                        ActiveFieldValue = _netMfi;
                    }
                }
            }
        }
        /// <summary>
        /// Within this class it is written only by replicate aggregation. RefreshActiveFieldValue
        /// has no case for it, so it is never mirrored into ActiveFieldValue by field selection.
        /// </summary>
        public double? NetMfiCvPercent
        {
            get
            {
                return _netMfiCvPercent;
            }
            set
            {
                if (_netMfiCvPercent != value)
                {
                    _netMfiCvPercent = value;
                    RefreshToolTip();
                    NotifyOnPropertyChanged("NetMfiCvPercent");
                }
            }
        }
        public double? ConcentrationCvPercent
        {
            get
            {
                return _concentrationCvPercent;
            }
            set
            {
                if (_concentrationCvPercent != value)
                {
                    _concentrationCvPercent = value;
                    RefreshToolTip();
                    NotifyOnPropertyChanged("ConcentrationCvPercent");
                    if (_activeFieldType == FieldEnum.ConcentrationCvPercent)
                    {
                        ActiveFieldValue = _concentrationCvPercent;
                    }
                }
            }
        }
        /// <summary>
        /// On an aggregate, this is the comma-joined distinct statuses of the included replicates
        /// in first-seen order, so "Low", "Low", "High" give "Low,High".
        /// </summary>
        public string ConcentrationStatus
        {
            get
            {
                return _concentrationStatus;
            }
            set
            {
                if (_concentrationStatus != value)
                {
                    _concentrationStatus = value;
                    RefreshToolTip();
                    if (_activeFieldType == FieldEnum.ConcentrationStatus)
                    {
                        ActiveFieldValue = _concentrationStatus;
                    }
                    NotifyOnPropertyChanged("ConcentrationStatus");
                }
            }
        }
        /// <summary>
        /// ResetIncludedToImported and CalculateBackground read this value. Changing it leaves
        /// NetMfi as it is until CalculateBackground runs with updateNetMfis true.
        /// </summary>
        public double? Mfi
        {
            get
            {
                return _mfi;
            }
            set
            {
                if (_mfi != value)
                {
                    _mfi = value;
                    NotifyOnPropertyChanged("Mfi");
                    if (_activeFieldType == FieldEnum.Mfi)
                    {
                        ActiveFieldValue = _mfi;
                    }
                }
            }
        }
        /// <summary>
        /// Filled on aggregates with the sample CV of the included replicates' Mfi values.
        /// </summary>
        public double? MfiCvPercent
        {
            get
            {
                return _mfiCvPercent;
            }
            set
            {
                if (_mfiCvPercent != value)
                {
                    _mfiCvPercent = value;
                    RefreshToolTip();
                    NotifyOnPropertyChanged("MfiCvPercent");
                    if (_activeFieldType == FieldEnum.MfiCvPercent)
                    {
                        ActiveFieldValue = _mfiCvPercent;
                    }
                }
            }
        }
        /// <summary>
        /// On an aggregate, this is the distinct plate ids of all replicates, sorted and
        /// comma-joined. It is also the first part of ToString.
        /// </summary>
        public string PlateId
        {
            get
            {
                return _plateId;
            }
            set
            {
                if (_plateId != value)
                {
                    _plateId = value;
                    RefreshToolTip();
                    NotifyOnPropertyChanged("PlateId");
                }
            }
        }
        /// <summary>
        /// On an aggregate, this is the names of the replicate wells joined in ascending WellNumber
        /// order.
        /// </summary>
        public string WellName
        {
            get
            {
                return _wellName;
            }
            set
            {
                if (_wellName != value)
                {
                    _wellName = value;
                    RefreshToolTip();
                    NotifyOnPropertyChanged("WellName");
                }
            }
        }
        /// <summary>
        /// The key that orders wells during aggregation. An aggregate takes the smallest well
        /// number among replicates that have a well name, or 0 when none has one.
        /// </summary>
        public int WellNumber
        {
            get
            {
                return _wellNumber;
            }
            set
            {
                if (_wellNumber != value)
                {
                    _wellNumber = value;
                    NotifyOnPropertyChanged("WellNumber");
                }
            }
        }
        /// <summary>
        /// Set to 1 for a new plain point, copied from the seed for a new aggregate, taken from the
        /// last replicate during aggregation, and set to -1 after aggregating a null or empty list.
        /// </summary>
        public int AssaySet
        {
            get
            {
                return _assaySet;
            }
            set
            {
                if (_assaySet != value)
                {
                    _assaySet = value;
                    NotifyOnPropertyChanged("AssaySet");
                }
            }
        }
        /// <summary>
        /// Scales BackfitConcentration into Concentration, but only for Unknown points; a null
        /// factor leaves the backfit value unscaled.
        /// </summary>
        public double? DilutionFactor
        {
            get
            {
                return _dilutionFactor;
            }
            set
            {
                if (_dilutionFactor != value)
                {
                    _dilutionFactor = value;
                    RefreshToolTip();
                    RefreshConcentration();
                    NotifyOnPropertyChanged("DilutionFactor");
                    if (_activeFieldType == FieldEnum.DilutionFactor)
                    {
                        ActiveFieldValue = _dilutionFactor;
                    }
                }
            }
        }
        /// <summary>
        /// On an aggregate, this is the distinct non-blank names of all replicates, comma-joined in
        /// first-seen order.
        /// </summary>
        public string SampleName
        {
            get
            {
                return _sampleName;
            }
            set
            {
                if (_sampleName != value)
                {
                    _sampleName = value;
                    RefreshToolTip();
                    NotifyOnPropertyChanged("SampleName");
                }
            }
        }
        /// <summary>
        /// The number of replicates with Included true at the last full aggregation; it is set to
        /// null after aggregating a null or empty list.
        /// </summary>
        public int? IncludedCount
        {
            get
            {
                return _includedCount;
            }
            set
            {
                if (_includedCount != value)
                {
                    _includedCount = value;
                    NotifyOnPropertyChanged("IncludedCount");
                }
            }
        }
        /// <summary>
        /// Starts true through its field initializer; nothing in this class changes it afterwards.
        /// </summary>
        public bool ConcCVInRange
        {
            get
            {
                return _concCVInRange;
            }
            set
            {
                if (_concCVInRange != value)
                {
                    _concCVInRange = value;
                    NotifyOnPropertyChanged("ConcCVInRange");
                }
            }
        }
        /// <summary>
        /// Starts true through its field initializer; nothing in this class changes it afterwards.
        /// </summary>
        public bool RecoveryInRange
        {
            get
            {
                return _recoveryInRange;
            }
            set
            {
                if (_recoveryInRange != value)
                {
                    _recoveryInRange = value;
                    NotifyOnPropertyChanged("RecoveryInRange");
                }
            }
        }
        /// <summary>
        /// Three-state flag. True counts the point in replicate statistics, and false leaves it
        /// out. Null is what an aggregate gets when its members disagree or any member is null, and
        /// every filter in this class treats it like false.
        /// </summary>
        public bool? Included
        {
            get
            {
                return _included;
            }
            set
            {
                if (_included != value)
                {
                    // As with IsExpanded, the Changing notice fires before the field is written,
                    // so listeners can still read the old state.
                    NotifyOnPropertyChanging("Included");
                    _included = value;
                    RefreshToolTip();
                    RefreshIncludedConcentrations();
                    // update the display string for included
                    if (!_included.HasValue)
                    {
                        IncludedAsString = null;
                    }
                    else
                    {
                        if (_included.Value)
                            IncludedAsString = "Included";
                        else
                            IncludedAsString = "Excluded";
                    }
                    NotifyOnPropertyChanged("Included");
                    if (_activeFieldType == FieldEnum.Included)
                    {
                        ActiveFieldValue = _included;
                    }
                }
            }
        }
        /// <summary>
        /// Display text derived from Included: "Included", "Excluded" or null. Only the Included
        /// setter writes it.
        /// </summary>
        public string IncludedAsString
        {
            get
            {
                return _includedAsString;
            }
            private set
            {
                if (_includedAsString != value)
                {
                    _includedAsString = value;
                    NotifyOnPropertyChanged("IncludedAsString");
                }
            }
        }
        /// <summary>
        /// Multi-line summary built by RefreshToolTip from the backing fields and rebuilt whenever
        /// one of those fields changes; it is kept out of JSON.
        /// </summary>
        [JsonIgnore]
        public string ToolTip
        {
            get
            {
                return _toolTip;
            }
            set
            {
                if (_toolTip != value)
                {
                    _toolTip = value;
                    NotifyOnPropertyChanged("ToolTip");
                }
            }
        }
        /// <summary>
        /// Follows the ShouldSerialize&lt;Name&gt; naming convention that some serializers check;
        /// returning false keeps the property out of their output, just as JsonIgnore does for
        /// System.Text.Json.
        /// </summary>
        public bool ShouldSerializeToolTip()
        {
            return false;
        }
        /// <summary>
        /// Replacing the collection recomputes nothing, so call UpdateAllValuesFromReplicates or
        /// the per-field updates afterwards. Every update method treats a null collection and an
        /// empty one alike.
        /// </summary>
        public ObservableCollection<AnalytePoint> Replicates
        {
            get
            {
                return _replicates;
            }
            set
            {
                if (_replicates != value)
                {
                    _replicates = value;
                    NotifyOnPropertyChanged("Replicates");
                }
            }
        }
        /// <summary>
        /// A boxed copy of whichever field ActiveFieldType selects. RefreshActiveFieldValue sets it
        /// when the selection changes, and the matching field setter keeps it current after that.
        /// </summary>
        [JsonIgnore]
        public object ActiveFieldValue
        {
            get
            {
                return _activeFieldValue;
            }
            set
            {
                if (_activeFieldValue != value)
                {
                    _activeFieldValue = value;
                    NotifyOnPropertyChanged("ActiveFieldValue");
                }
            }
        }
        public bool ShouldSerializeActiveFieldValue()
        {
            return false;
        }
        /// <summary>
        /// Changing the selection reads the chosen field into ActiveFieldValue again and re-checks
        /// the low-bead-count flag, which also depends on which field is active.
        /// </summary>
        [JsonIgnore]
        public FieldEnum ActiveFieldType
        {
            get
            {
                return _activeFieldType;
            }
            set
            {
                if (_activeFieldType != value)
                {
                    _activeFieldType = value;
                    RefreshActiveFieldValue();
                    RefreshActiveFieldTypeIsBeadCountAndLessThan50();
                    NotifyOnPropertyChanged("ActiveFieldType");
                }
            }
        }
        public bool ShouldSerializeActiveFieldType()
        {
            return false;
        }

        /// <summary>
        /// True only when BeadCount is the active field and the count is under 50: a count of 49
        /// gives true, while 50, null or any other active field give false. The ActiveFieldType and
        /// BeadCount setters both call this because the result depends on both.
        /// </summary>
        private void RefreshActiveFieldTypeIsBeadCountAndLessThan50()
        {
            if (_activeFieldType == FieldEnum.BeadCount && _beadCount.HasValue && _beadCount < 50)
            {
                ActiveFieldTypeIsBeadCountAndLessThan50 = true;
                return;
            }
            ActiveFieldTypeIsBeadCountAndLessThan50 = false;
        }
        [JsonIgnore]
        public bool ActiveFieldTypeIsBeadCountAndLessThan50
        {
            get
            {
                return _activeFieldTypeIsBeadCountAndLessThan50;
            }
            set
            {
                if (_activeFieldTypeIsBeadCountAndLessThan50 != value)
                {
                    _activeFieldTypeIsBeadCountAndLessThan50 = value;
                    NotifyOnPropertyChanged("ActiveFieldTypeIsBeadCountAndLessThan50");
                }
            }
        }
        public bool ShouldSerializeActiveFieldTypeIsBeadCountAndLessThan50()
        {
            return false;
        }
        /// <summary>
        /// Changing the group recomputes SampleUseSortValue, which combines the group with
        /// SampleUse.
        /// </summary>
        public int? GroupNumber
        {
            get
            {
                return _groupNumber;
            }
            set
            {
                if (_groupNumber != value)
                {
                    _groupNumber = value;
                    RefreshSampleUseSortValue();
                    NotifyOnPropertyChanged("GroupNumber");
                }
            }
        }
        /// <summary>
        /// Recomputed whenever SampleUse or GroupNumber changes, so a direct assignment lasts only
        /// until one of them changes; aggregating an empty list sets it to 0.
        /// </summary>
        [JsonIgnore]
        public int SampleUseSortValue
        {
            get
            {
                return _sampleUseSortValue;
            }
            set
            {
                if (_sampleUseSortValue != value)
                {
                    _sampleUseSortValue = value;
                    NotifyOnPropertyChanged("SampleUseSortValue");
                }
            }
        }
        public bool ShouldSerializeSampleUseSortValue()
        {
            return false;
        }
        /// <summary>
        /// On an aggregate, this comes from Statistics.CalcMin over the included replicates'
        /// counts. The low-count flag is refreshed before the change notification is raised.
        /// </summary>
        public int? BeadCount
        {
            get
            {
                return _beadCount;
            }
            set
            {
                if (_beadCount != value)
                {
                    _beadCount = value;
                    RefreshActiveFieldTypeIsBeadCountAndLessThan50();
                    NotifyOnPropertyChanged("BeadCount");
                    if (_activeFieldType == FieldEnum.BeadCount)
                    {
                        ActiveFieldValue = _beadCount;
                    }
                }
            }
        }
        /// <summary>
        /// Recomputes every field of an aggregate in one pass. Measured values (MFI, net MFI,
        /// backfit, concentration, recovery, bead count and dilution) come only from replicates
        /// whose Included is true. Names, plates, wells, group numbers and expected concentrations
        /// come from all replicates. It expects aggregate.IsAggregate to be true: on a plain point,
        /// the later ExpectedConcentration and DilutionFactor assignments would re-derive
        /// RecoveryPercent and Concentration and replace the means set here.
        /// </summary>
        public static void UpdateAggregateFromReplicates(AnalytePoint aggregate, IList<AnalytePoint> replicates)
        {
            // A null or empty list clears the aggregate: every value becomes null or zero,
            // SampleUse becomes None, IsExpanded false and AssaySet -1.
            if (replicates == null ||
                replicates.Count == 0)
            {
                aggregate.NetMfiCvPercent = null;
                aggregate.NetMfi = null;
                aggregate.Concentration = null;
                aggregate.ConcentrationCvPercent = null;
                aggregate.ConcentrationStatus = null;
                aggregate.BackfitConcentration = null;
                aggregate.RecoveryPercent = null;
                aggregate.Mfi = null;
                aggregate.MfiCvPercent = null;
                aggregate.PlateId = null;
                aggregate.WellName = null;
                aggregate.WellNumber = 0;
                aggregate.Included = null;
                aggregate.IncludedCount = null;
                aggregate.IsExpanded = false;
                aggregate.SampleUse = SampleUseEnum.None;
                aggregate.SampleName = null;
                aggregate.ExpectedConcentration = null;
                aggregate.DilutionFactor = null;
                aggregate.BeadCount = null;
                aggregate.GroupNumber = null;
                aggregate.SampleUseSortValue = 0;
                aggregate.AssaySet = -1;
                return;
            }
            List<double?> netMfis = new List<double?>();
            List<double?> mfis = new List<double?>();
            List<double?> backfitConcentrations = new List<double?>();
            List<double?> concentrations = new List<double?>();
            List<double?> recoveries = new List<double?>();
            List<double?> dilutionFactors = new List<double?>();
            List<double?> expectedConcentrations = new List<double?>();
            bool? included = null;
            bool first = true;
            int includedCount = 0;
            List<string> plateIds = new List<string>();
            List<string> concentrationStatus = new List<string>();
            List<string> sampleNames = new List<string>();
            List<int?> beadCounts = new List<int?>();
            List<int?> groupNumbers = new List<int?>();
            SortedDictionary<int, string> wells = new SortedDictionary<int, string>();
            foreach (AnalytePoint point in replicates)
            {
                // The aggregate adopts the role of the first replicate whose use is not None, and
                // only while its own role is still None; an aggregate that already has a role
                // keeps it even if its replicates differ.
                if (aggregate.SampleUse == SampleUseEnum.None)
                {
                    aggregate.SampleUse = point.SampleUse;
                }
                // Wells are keyed by WellNumber in a SortedDictionary, so a repeated number keeps
                // the first name seen and the names join in ascending order. Replicates at 14 "B2"
                // and 2 "A1" give WellName "A1,B2" and WellNumber 2.
                if (!string.IsNullOrWhiteSpace(point.WellName))
                {
                    if (!wells.ContainsKey(point.WellNumber))
                    {
                        wells.Add(point.WellNumber, point._wellName);
                    }
                }
                if (!string.IsNullOrWhiteSpace(point.PlateId))
                {
                    plateIds.Add(point.PlateId);
                }
                if (!string.IsNullOrWhiteSpace(point.SampleName))
                {
                    sampleNames.Add(point.SampleName);
                }
                // Group numbers and expected concentrations are collected from every replicate,
                // excluded ones included, so an excluded replicate holding a different value makes
                // the aggregate's value null.
                groupNumbers.Add(point.GroupNumber);
                expectedConcentrations.Add(point.ExpectedConcentration);
                // Only replicates with Included true add to the measured-value lists and to
                // includedCount; both null and false are skipped.
                if (point.Included.HasValue)
                {
                    if (point.Included.Value)
                    {
                        dilutionFactors.Add(point.DilutionFactor);
                        netMfis.Add(point.NetMfi);
                        mfis.Add(point.Mfi);
                        backfitConcentrations.Add(point.BackfitConcentration);
                        concentrations.Add(point.Concentration);
                        recoveries.Add(point.RecoveryPercent);
                        includedCount += 1;
                        if (!string.IsNullOrWhiteSpace(point.ConcentrationStatus))
                        {
                            concentrationStatus.Add(point.ConcentrationStatus);
                        }
                        beadCounts.Add(point.BeadCount);
                    }
                }
                // Included ends as the common value when all replicates agree. After a
                // disagreement or a null it stays null, because later passes compare only while it
                // still has a value: true,true gives true; true,false gives null; null,true gives
                // null.
                if (first)
                {
                    included = point.Included;
                    first = false;
                }
                else
                {
                    if (included.HasValue)
                    {
                        if (point.Included.HasValue)
                        {
                            if (point.Included != included)
                            {
                                included = null;
                            }
                        }
                        else
                        {
                            included = null;
                        }
                    }
                }
                // Both fields are overwritten on every pass, so the aggregate ends with the last
                // replicate's values. When IsExpanded changes, its setter also cascades the value
                // over aggregate.Replicates.
                aggregate.IsExpanded = point.IsExpanded;
                aggregate.AssaySet = point.AssaySet;
            }
            // The included values, which may contain nulls, go to the Jaldevan.Core Statistics
            // routines for means, sample CV percents and the bead-count minimum.
            aggregate.NetMfi = Statistics.CalcMean(netMfis.ToArray());
            aggregate.Mfi = Statistics.CalcMean(mfis.ToArray());
            aggregate.NetMfiCvPercent = Statistics.CalcCvPercentSample(netMfis.ToArray());
            aggregate.MfiCvPercent = Statistics.CalcCvPercentSample(mfis.ToArray());
            aggregate.BackfitConcentration = Statistics.CalcMean(backfitConcentrations.ToArray());
            aggregate.RecoveryPercent = Statistics.CalcMean(recoveries.ToArray());
            aggregate.BeadCount = Statistics.CalcMin(beadCounts.ToArray());
            // Assigned after BackfitConcentration, so the included-concentration slots that the
            // Included setter refreshes already see the new backfit mean.
            aggregate.Included = included;
            aggregate.IncludedCount = includedCount;
            aggregate.Concentration = Statistics.CalcMean(concentrations.ToArray());
            aggregate.ConcentrationCvPercent = Statistics.CalcCvPercentSample(concentrations.ToArray());
            // Distinct statuses are joined in first-seen order; none collected gives null.
            if (concentrationStatus.Count > 0)
            {

                var distinct = concentrationStatus.Distinct();
                aggregate.ConcentrationStatus = string.Join(',', distinct.ToArray());
            }
            else
            {
                aggregate.ConcentrationStatus = null;
            }
            // Sample names keep first-seen order, while plate ids below are sorted.
            if (sampleNames.Count() > 0)
            {

                var distinct = sampleNames.Distinct();
                aggregate.SampleName = string.Join(',', distinct.ToArray());
            }
            else
            {
                aggregate.SampleName = null;
            }
            if (wells.Keys.Count() > 0)
            {

                var distinct = wells.Values;
                aggregate.WellName = string.Join(',', distinct.ToArray());
                aggregate.WellNumber = wells.Keys.ToArray()[0];
            }
            else
            {
                aggregate.WellName = null;
                aggregate.WellNumber = 0;
            }
            if (plateIds.Count() > 0)
            {
                // Sorted with the default string comparer before duplicates are removed, so P2,
                // P1, P2 give "P1,P2".
                plateIds.Sort();
                var distinct = plateIds.Distinct();
                aggregate.PlateId = string.Join(',', distinct.ToArray());
            }
            else
            {
                aggregate.PlateId = null;
            }
            // Dilution factor, expected concentration and group number are kept only when every
            // collected value is the same. Null counts as a value of its own, so 4, null gives
            // null, while 4, 4 gives 4.
            if (dilutionFactors.Count() > 0)
            {

                var distinct = dilutionFactors.Distinct();
                if (distinct.Count() == 1)
                {
                    aggregate.DilutionFactor = distinct.First();
                }
                else
                {
                    aggregate.DilutionFactor = null;
                }
            }
            else
            {
                aggregate.DilutionFactor = null;
            }
            if (expectedConcentrations.Count() > 0)
            {

                var distinct = expectedConcentrations.Distinct();
                if (distinct.Count() == 1)
                {
                    aggregate.ExpectedConcentration = distinct.First();
                }
                else
                {
                    aggregate.ExpectedConcentration = null;
                }
            }
            else
            {
                aggregate.ExpectedConcentration = null;
            }
            if (groupNumbers.Count() > 0)
            {

                var distinct = groupNumbers.Distinct();
                if (distinct.Count() == 1)
                {
                    aggregate.GroupNumber = distinct.First();
                }
                else
                {
                    aggregate.GroupNumber = null;
                }
            }
            else
            {
                aggregate.GroupNumber = null;
            }
        }
        /// <summary>
        /// Full recompute of this aggregate from its own Replicates. With a non-empty collection,
        /// each per-field Update method below computes its part the same way this pass does.
        /// </summary>
        public void UpdateAllValuesFromReplicates()
        {
            AnalytePoint.UpdateAggregateFromReplicates(this, this.Replicates);
        }
        /// <summary>
        /// Sets the mean of the included replicates' backfit values, or null for a null or empty
        /// collection. On an aggregate the setter does not re-derive Concentration or
        /// RecoveryPercent, so call the matching Update methods as well.
        /// </summary>
        public void UpdateBackfitConcentrationsFromReplicates()
        {
            if (this.Replicates == null ||
                this.Replicates.Count == 0)
            {
                this.BackfitConcentration = null;
                return;
            }
            List<double?> vals = new List<double?>();
            foreach (AnalytePoint point in this.Replicates)
            {
                if (point.Included.HasValue)
                {
                    if (point.Included.Value)
                    {
                        vals.Add(point.BackfitConcentration);
                    }
                }
            }
            this.BackfitConcentration = Statistics.CalcMean(vals.ToArray());
        }
        /// <summary>
        /// The mean and the sample CV are computed over the same included values, so the two
        /// describe the same set of replicates.
        /// </summary>
        public void UpdateNetMfiAndCvFromReplicates()
        {
            if (this.Replicates == null ||
                this.Replicates.Count == 0)
            {
                this.NetMfi = null;
                this.NetMfiCvPercent = null;
                return;
            }
            List<double?> vals = new List<double?>();
            foreach (AnalytePoint point in this.Replicates)
            {
                if (point.Included.HasValue)
                {
                    if (point.Included.Value)
                    {
                        vals.Add(point.NetMfi);
                    }
                }
            }
            this.NetMfi = Statistics.CalcMean(vals.ToArray());
            this.NetMfiCvPercent = Statistics.CalcCvPercentSample(vals.ToArray());
        }
        /// <summary>
        /// An aggregate's concentration is the mean of the replicates' own Concentration values,
        /// which on unknowns are already scaled by dilution; it is not the aggregate's backfit
        /// times a dilution.
        /// </summary>
        public void UpdateConcentrationAndCvFromReplicates()
        {
            if (this.Replicates == null ||
                this.Replicates.Count == 0)
            {
                this.Concentration = null;
                this.ConcentrationCvPercent = null;
                return;
            }
            List<double?> vals = new List<double?>();
            foreach (AnalytePoint point in this.Replicates)
            {
                if (point.Included.HasValue)
                {
                    if (point.Included.Value)
                    {
                        vals.Add(point.Concentration);
                    }
                }
            }
            this.Concentration = Statistics.CalcMean(vals.ToArray());
            this.ConcentrationCvPercent = Statistics.CalcCvPercentSample(vals.ToArray());
        }
        /// <summary>
        /// Comma-joins the distinct non-blank statuses of included replicates in first-seen order;
        /// if there are none, the status becomes null.
        /// </summary>
        public void UpdateConcentrationStatusFromReplicates()
        {
            if (this.Replicates == null ||
                this.Replicates.Count == 0)
            {
                this.ConcentrationStatus = null;
                return;
            }
            List<string> vals = new List<string>();
            foreach (AnalytePoint point in this.Replicates)
            {
                if (point.Included.HasValue)
                {
                    if (point.Included.Value && !string.IsNullOrWhiteSpace(point.ConcentrationStatus))
                    {
                        vals.Add(point.ConcentrationStatus);
                    }
                }
            }
            if (vals.Count > 0)
            {
                var distinct = vals.Distinct();
                this.ConcentrationStatus = string.Join(',', distinct.ToArray());
            }
            else
            {
                this.ConcentrationStatus = null;
            }
        }
        /// <summary>
        /// Averages the replicates' own recovery percents; it does not divide a mean backfit by the
        /// expected concentration.
        /// </summary>
        public void UpdateRecoveriesFromReplicates()
        {
            if (this.Replicates == null ||
                this.Replicates.Count == 0)
            {
                this.RecoveryPercent = null;
                return;
            }
            List<double?> vals = new List<double?>();
            foreach (AnalytePoint point in this.Replicates)
            {
                if (point.Included.HasValue)
                {
                    if (point.Included.Value)
                    {
                        vals.Add(point.RecoveryPercent);
                    }
                }
            }
            this.RecoveryPercent = Statistics.CalcMean(vals.ToArray());
        }
        /// <summary>
        /// Reads every replicate, excluded ones included, and keeps a value only if all replicates
        /// agree; for example, 10, 10, 12 gives null.
        /// </summary>
        public void UpdateExpectedConcentrationFromReplicates()
        {
            if (this.Replicates == null ||
                this.Replicates.Count == 0)
            {
                this.ExpectedConcentration = null;
                return;
            }
            List<double?> vals = new List<double?>();
            foreach (AnalytePoint point in this.Replicates)
            {
                vals.Add(point.ExpectedConcentration);
            }
            if (vals.Count() > 0)
            {
                var distinct = vals.Distinct();
                if (distinct.Count() == 1)
                {
                    this.ExpectedConcentration = distinct.First();
                    return;
                }
                this.ExpectedConcentration = null;
            }
            else
            {
                this.ExpectedConcentration = null;
            }
        }
        /// <summary>
        /// Reads only included replicates. If none is included, or they carry different factors,
        /// the result is null.
        /// </summary>
        public void UpdateDilutionFactorFromReplicates()
        {
            if (this.Replicates == null ||
                this.Replicates.Count == 0)
            {
                this.DilutionFactor = null;
                return;
            }
            List<double?> vals = new List<double?>();
            foreach (AnalytePoint point in this.Replicates)
            {
                if (point.Included.HasValue)
                {
                    if (point.Included.Value)
                    {
                        vals.Add(point.DilutionFactor);
                    }
                }
            }
            if (vals.Count() > 0)
            {
                var distinct = vals.Distinct();
                if (distinct.Count() == 1)
                {
                    this.DilutionFactor = distinct.First();
                    return;
                }
                this.DilutionFactor = null;
            }
            else
            {
                this.DilutionFactor = null;
            }
        }
        /// <summary>
        /// Reads every replicate with a non-blank name, whether or not it is included.
        /// </summary>
        public void UpdateSampleNameFromReplicates()
        {
            if (this.Replicates == null ||
                this.Replicates.Count == 0)
            {
                this.SampleName = null;
                return;
            }
            List<string> vals = new List<string>();
            foreach (AnalytePoint point in this.Replicates)
            {
                if (!string.IsNullOrWhiteSpace(point.SampleName))
                {
                    vals.Add(point.SampleName);
                }
            }
            if (vals.Count() > 0)
            {
                var distinct = vals.Distinct();
                this.SampleName = string.Join(',', distinct.ToArray());
            }
            else
            {
                this.SampleName = null;
            }
        }

        /// <summary>
        /// Puts Included back as the CSV import set it: standards and controls need an expected
        /// concentration and a median MFI, unknowns and blanks a median MFI, and unassigned wells
        /// are left out.
        /// </summary>
        public void ResetIncludedToImported()
        {
            if (SampleUse == SampleUseEnum.Standard || SampleUse == SampleUseEnum.Control)
                Included = ExpectedConcentration != null && Mfi != null;
            else if (SampleUse == SampleUseEnum.Unknown || SampleUse == SampleUseEnum.Blank)
                Included = Mfi != null;
            else
                Included = false;
        }

        /// <summary>
        /// Averages the Mfi of blanks whose Included is true and returns that mean, whatever the
        /// value of updateNetMfis. Other roles and non-included blanks do not contribute.
        /// </summary>
        public static double? CalculateBackground(ObservableCollection<AnalytePoint> points, bool updateNetMfis)
        {
            List<double?> blankMfis = new List<double?>();
            foreach (AnalytePoint point in points)
            {
                if (point.SampleUse == SampleUseEnum.Blank)
                {
                    if (point.Included.HasValue)
                    {
                        if (point.Included.Value)
                        {
                            blankMfis.Add(point.Mfi);
                        }
                    }
                }
            }
            double? mean = Statistics.CalcMean(blankMfis.ToArray());
            if (updateNetMfis)
            {
                // Every point in the collection is rewritten, blanks included: if the blank mean
                // is 15, an Mfi of 115 gives NetMfi 100, and a blank at 10 gives -5. When the mean
                // is null, NetMfi simply copies Mfi.
                foreach (AnalytePoint point in points)
                {
                    if (point.Mfi != null)
                    {
                        if (mean != null)
                        {
                            point.NetMfi = point.Mfi - mean;
                        }
                        else
                        {
                            point.NetMfi = point.Mfi;
                        }
                    }
                    else
                    {
                        // A point with no Mfi gets a null NetMfi.
                        point.NetMfi = point.Mfi;
                    }
                }
            }
            return mean;
        }
        /// <summary>
        /// Standards and controls show expected and observed concentrations, while other roles show
        /// only the backfit value. Net MFI uses one decimal and concentrations two, so 123.456
        /// shows as 123.5; a null value formats as empty. It writes _toolTip directly, so no
        /// ToolTip change notification comes from here.
        /// </summary>
        private void RefreshToolTip()
        {
            if (_sampleUse == SampleUseEnum.Standard || _sampleUse == SampleUseEnum.Control)
            {
                _toolTip = string.Format("Use: {0}\nNet MFI: {1:0.0}\nExp Conc.: {2:0.00}\nObs Conc.: {3:0.00}\nSample: {4}\nWell: {5}",
                           _sampleUse, _netMfi, _expectedConcentration, _backfitConcentration, _sampleName, _wellName);
            }
            else
            {
                _toolTip = string.Format("Use: {0}\nNet MFI: {1:0.0}\nBackfit Conc.: {2:0.00}\nSample: {3}\nWell: {4}",
                           _sampleUse, _netMfi, _backfitConcentration, _sampleName, _wellName);
            }
        }
        /// <summary>
        /// Routes the expected and backfit values into the slots for this point's role. At most one
        /// role's slots hold values: an included Control with expected 10 and backfit 9.5 gets
        /// control slots of 10 and 9.5 and null everywhere else. Excluded, null-included, blank or
        /// unassigned points get all five slots cleared.
        /// </summary>
        private void RefreshIncludedConcentrations()
        {
            if (_included.HasValue)
            {
                if (_included.Value)
                {
                    if (this._sampleUse == SampleUseEnum.Standard)
                    {
                        IncludedStandardExpectedConcentration = _expectedConcentration;
                        IncludedStandardObservedConcentration = _backfitConcentration;
                        IncludedControlExpectedConcentration = null;
                        IncludedControlObservedConcentration = null;
                        IncludedUnknownBackfitConcentration = null;
                        return;
                    }
                    if (this._sampleUse == SampleUseEnum.Control)
                    {
                        IncludedControlExpectedConcentration = _expectedConcentration;
                        IncludedControlObservedConcentration = _backfitConcentration;
                        IncludedStandardExpectedConcentration = null;
                        IncludedStandardObservedConcentration = null;
                        IncludedUnknownBackfitConcentration = null;
                        return;
                    }
                    if (this._sampleUse == SampleUseEnum.Unknown)
                    {
                        IncludedUnknownBackfitConcentration = _backfitConcentration;
                        IncludedStandardExpectedConcentration = null;
                        IncludedStandardObservedConcentration = null;
                        IncludedControlExpectedConcentration = null;
                        IncludedControlObservedConcentration = null;
                        return;
                    }
                }
            }
            IncludedStandardExpectedConcentration = null;
            IncludedStandardObservedConcentration = null;
            IncludedControlExpectedConcentration = null;
            IncludedControlObservedConcentration = null;
            IncludedUnknownBackfitConcentration = null;
        }
        /// <summary>
        /// Reads through the public getters. A FieldEnum value with no case leaves the previous
        /// ActiveFieldValue in place.
        /// </summary>
        private void RefreshActiveFieldValue()
        {
            switch (_activeFieldType)
            {
                case FieldEnum.None:
                    {
                        ActiveFieldValue = null;
                        break;
                    }
                case FieldEnum.Mfi:
                    {
                        ActiveFieldValue = Mfi;
                        break;
                    }
                case FieldEnum.MfiCvPercent:
                    {
                        ActiveFieldValue = MfiCvPercent;
                        break;
                    }
                case FieldEnum.NetMfi:
                    {
                        ActiveFieldValue = NetMfi;
                        break;
                    }
                case FieldEnum.Concentration:
                    {
                        ActiveFieldValue = Concentration;
                        break;
                    }
                case FieldEnum.ConcentrationStatus:
                    {
                        ActiveFieldValue = ConcentrationStatus;
                        break;
                    }
                case FieldEnum.ConcentrationCvPercent:
                    {
                        ActiveFieldValue = ConcentrationCvPercent;
                        break;
                    }
                case FieldEnum.ExpectedConcentration:
                    {
                        ActiveFieldValue = ExpectedConcentration;
                        break;
                    }
                case FieldEnum.RecoveryPercent:
                    {
                        ActiveFieldValue = RecoveryPercent;
                        break;
                    }
                case FieldEnum.DilutionFactor:
                    {
                        ActiveFieldValue = DilutionFactor;
                        break;
                    }
                case FieldEnum.Included:
                    {
                        ActiveFieldValue = Included;
                        break;
                    }
                case FieldEnum.BeadCount:
                    {
                        ActiveFieldValue = BeadCount;
                        break;
                    }
                default:
                    {
                        break;
                    }
            }
        }
        /// <summary>
        /// Only standards and controls get a recovery: a backfit of 9.5 against an expected 10
        /// gives 95. A positive-infinite backfit or an expected value of zero or less gives null,
        /// which also keeps the division from running with a zero divisor.
        /// </summary>
        private void RefreshRecoveryPercent()
        {
            if (IsAggregate) return;
            if (_sampleUse == SampleUseEnum.Standard || _sampleUse == SampleUseEnum.Control)
            {
                if (BackfitConcentration != null &&
                    !double.IsPositiveInfinity(BackfitConcentration.Value) &&
                    ExpectedConcentration != null && ExpectedConcentration.Value > 0)
                {
                    this.RecoveryPercent = (BackfitConcentration.Value / ExpectedConcentration.Value) * 100;
                    return;
                }
            }
            this.RecoveryPercent = null;
        }
        /// <summary>
        /// Blanks always get null. An Unknown multiplies its backfit by the dilution factor when
        /// one is set, so 12.5 times 4 gives 50. Every other role, unassigned included, copies the
        /// backfit value unchanged. A null or positive-infinite backfit gives null.
        /// </summary>
        private void RefreshConcentration()
        {
            if (IsAggregate) return;
            if (_sampleUse != SampleUseEnum.Blank)
            {
                if (BackfitConcentration != null &&
                    !double.IsPositiveInfinity(BackfitConcentration.Value))
                {
                    if (_sampleUse == SampleUseEnum.Unknown)
                    {
                        if (DilutionFactor.HasValue)
                        {
                            this.Concentration = BackfitConcentration * DilutionFactor;
                            return;
                        }
                        this.Concentration = BackfitConcentration;
                        return;
                    }
                    this.Concentration = BackfitConcentration;
                    return;
                }
            }
            this.Concentration = null;
        }
        private void RefreshSampleUseSortValue()
        {
            this.SampleUseSortValue = AnalytePoint.CalcSampleUseSortValue(_sampleUse, _groupNumber);
        }
        /// <summary>
        /// Packs the role and the group into one sortable integer: the role's enum value times
        /// 1,000,000 plus the group. If the role converts to 2, group 15 gives 2,000,015. Groups of
        /// 1,000,000 or more are capped at 999,999 so they stay within their role's band, and a
        /// null group sorts the same as group 0.
        /// </summary>
        public static int CalcSampleUseSortValue(SampleUseEnum sampleUse, int? groupNumber)
        {
            if (groupNumber.HasValue)
            {
                if (groupNumber.Value < 1000000)
                {
                    return (Convert.ToInt32(sampleUse) * 1000000) + groupNumber.Value;
                }
                return (Convert.ToInt32(sampleUse) * 1000000) + 999999;

            }
            return (Convert.ToInt32(sampleUse) * 1000000);
        }
        /// <summary>
        /// Holds the member points that an aggregate summarizes; plain points keep it empty.
        /// </summary>
        private ObservableCollection<AnalytePoint> _replicates;
        private SampleUseEnum _sampleUse;
        private double? _includedStandardExpectedConcentration;
        private double? _includedStandardObservedConcentration;
        private double? _includedControlExpectedConcentration;
        private double? _includedControlObservedConcentration;
        private double? _includedUnknownBackfitConcentration;
        private double? _expectedConcentration;
        private double? _backfitConcentration;
        private double? _concentration;
        private double? _recoveryPercent;
        private double? _netMfi;
        private double? _netMfiCvPercent;
        private double? _concentrationCvPercent;
        private double? _mfi;
        private double? _mfiCvPercent;
        /// <summary>
        /// Both range flags start true and are changed only through their public setters.
        /// </summary>
        private bool _concCVInRange = true;
        private bool _recoveryInRange = true;
        private string _wellName;
        private string _sampleName;
        private bool? _included;
        private string _toolTip;
        private string _plateId;
        private double? _dilutionFactor;
        private string _includedAsString;
        private string _concentrationStatus;
        private int? _includedCount;
        private int? _beadCount;
        private object _activeFieldValue;
        private FieldEnum _activeFieldType;
        private int? _groupNumber;
        private int _sampleUseSortValue;
        private int _wellNumber;
        private int _assaySet;
        private bool _activeFieldTypeIsBeadCountAndLessThan50;
        private bool _isExpanded;
    }
}
