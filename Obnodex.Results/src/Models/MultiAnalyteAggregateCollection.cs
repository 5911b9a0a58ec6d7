/*
 * Groups per-well replicate rows into aggregate rows and keeps those aggregates current as the
 * underlying analyte data changes. The public constructor zips the analytes column-wise, so row i
 * holds the i-th point of every analyte, and the private constructor files each row into an
 * aggregate keyed by sample use, group number and assay set. Aggregates are ordered by
 * SampleUseSortValue, and the replicates inside each one by plate, then well. Handlers on
 * analytes, replicate rows and their analyte points re-file rows or recompute single aggregate
 * slots when values change. ClearItems detaches every handler that was attached.
 */
namespace Obnodex.Results.Models
{
	using System;
	using System.Collections.Generic;
	using System.Collections.ObjectModel;
	using System.ComponentModel;
	using System.Linq;
	using Obnodex.Core.DataClasses;

	public class MultiAnalyteAggregateCollection : FullyObservableCollection<MultiAnalytePoint>
	{
		/// <summary>
		/// Every replicate row, including rows with SampleUse None that sit in no aggregate, so
		/// they can be filed later.
		/// </summary>
		private List<MultiAnalytePoint> _allReplicates;
		/// <summary>
		/// Every analyte point given handlers, kept so ClearItems can detach them.
		/// </summary>
		private List<AnalytePoint> _allReplicateAnalytePointsSubscribedTo;
		/// <summary>
		/// Filled only after the chained constructor has finished, so the private constructor's
		/// work never sees it.
		/// </summary>
		private List<AnalyteModel> _allAnalytes;
		
		public MultiAnalyteAggregateCollection(ObservableCollection<AnalyteModel> analytes)
			: this(GetMultiAnalytePointReplicates(analytes))
		{
			// Aggregates already exist at this point; analyte handlers are attached only
			// afterwards.
			_allAnalytes = new List<AnalyteModel>();
			foreach (var analyte in analytes)
			{
				_allAnalytes.Add(analyte);
				analyte.PropertyChanged += Analyte_PropertyChanged;
			}
		}
		
		private MultiAnalyteAggregateCollection(ObservableCollection<MultiAnalytePoint> replicates)
		{
			this._allReplicates = new List<MultiAnalytePoint>();
			this._allReplicateAnalytePointsSubscribedTo = new List<AnalytePoint>();
			
			foreach (MultiAnalytePoint replicate in replicates)
			{
				// For SampleUse None this files nothing and returns null, but the row is still
				// tracked and subscribed so a later SampleUse change can file it.
				AddReplicate(replicate);
				
				replicate.PropertyChanged += this.Replicate_PropertyChanged;
				this._allReplicates.Add(replicate);
				
				// Only the first analyte point's identity fields stand for the whole row. With
				// analytes A, B and C, A's point gets both handlers, while B and C get only the
				// value handler.
				bool isFirstAnalytePoint = true;
				foreach (AnalytePoint analytePoint in replicate.AnalytePoints)
				{
					if (isFirstAnalytePoint)
					{
						analytePoint.PropertyChanged += this.ReplicateFirstAnalytePoint_PropertyChanged;
						isFirstAnalytePoint = false;
					}
					analytePoint.PropertyChanged += this.ReplicateAnalytePoint_PropertyChanged;
					this._allReplicateAnalytePointsSubscribedTo.Add(analytePoint);
				}
			}
			// Each aggregate is recomputed once here, after all its replicates are in place,
			// rather than after every single add.
			foreach (MultiAnalytePoint aggy in this)
			{
				aggy.IsAggregate = true;
				aggy.UpdateFromReplicates();
			}
		}
		
		~MultiAnalyteAggregateCollection()
		{
			// ClearItems iterates this list, so it runs only when the list has been created.
			if (this._allAnalytes != null)
			{
				this.ClearItems();
			}
		}
		
		/// <summary>
		/// The row count comes from the first analyte's Points, so every other analyte needs at
		/// least as many points, in the same order. For example, 3 analytes with 8 points each give
		/// 8 rows of 3 points, and an empty analyte collection gives no rows.
		/// </summary>
		public static ObservableCollection<MultiAnalytePoint> GetMultiAnalytePointReplicates(ObservableCollection<AnalyteModel> analytes)
		{
			var analytesList = analytes.ToList();
			
			var multiAnalytePointSamples = new ObservableCollection<MultiAnalytePoint>();
			
			if (analytes != null && analytes.Count > 0)
			{
				for (var i = 0; i < analytes[0].Points.Count; i++)
				{
					var m = analytes[0].Points[i];
					var replicate = new MultiAnalytePoint();
					// The identity fields come from the first analyte's point.
					replicate.AssaySet = m.AssaySet;
					replicate.SampleName = m.SampleName;
					replicate.PlateId = m.PlateId;
					replicate.WellName = m.WellName;
					replicate.WellNumber = m.WellNumber;
					replicate.SampleUse = m.SampleUse;
					replicate.GroupNumber = m.GroupNumber;
					replicate.IsAggregate = m.IsAggregate;
					replicate.IsExpanded = m.IsExpanded;
					for (var j = 0; j < analytes.Count; j++)
					{
						replicate.AnalytePoints.Add(analytes[j].Points[i]);
					}
					replicate.UpdateIncludedFromAnalytePoints(analytesList);
					multiAnalytePointSamples.Add(replicate);
				}
			}
			
			return multiAnalytePointSamples;
		}
		
		/// <summary>
		/// Both point handlers are removed from every point because the list does not record which
		/// point was first. The base clear runs last, after all handlers are gone.
		/// </summary>
		protected override void ClearItems()
		{
			foreach (var analyte in this._allAnalytes)
			{
				analyte.PropertyChanged -= this.Analyte_PropertyChanged;
			}
			foreach (var replicate in this._allReplicates)
			{
				replicate.PropertyChanged -= this.Replicate_PropertyChanged;
			}
			foreach (var analytePoint in this._allReplicateAnalytePointsSubscribedTo)
			{
				analytePoint.PropertyChanged -= this.ReplicateFirstAnalytePoint_PropertyChanged;
				analytePoint.PropertyChanged -= this.ReplicateAnalytePoint_PropertyChanged;
			}
			this._allAnalytes.Clear();
			this._allReplicates.Clear();
			this._allReplicateAnalytePointsSubscribedTo.Clear();
			base.ClearItems();
		}
		
		/// <summary>
		/// A change to an analyte's Included recomputes Included for every row, then refreshes the
		/// count on each filed row's aggregate.
		/// </summary>
		private void Analyte_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "Included")
			{
				foreach (var replicate in _allReplicates)
				{
					replicate.UpdateIncludedFromAnalytePoints(_allAnalytes);
					if (replicate.SampleUse != SampleUseEnum.None)
					{
						FindAggregateByReference(replicate).UpdateIncludedAndCountFromReplicates();
					}
				}
			}
		}
		
		/// <summary>
		/// SampleUse and AssaySet are grouping keys, so a change to either re-files the row.
		/// GroupNumber re-files it only when the row is in use. SampleName is not a key, so only
		/// the aggregate's name is refreshed.
		/// </summary>
		private void Replicate_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "SampleUse" ||
				e.PropertyName == "AssaySet")
			{
				var replicate = sender as MultiAnalytePoint;
				this.ReAggregateReplicate(replicate);
			}
			else if (e.PropertyName == "SampleName")
			{
				var replicate = sender as MultiAnalytePoint;
				if (replicate.SampleUse != SampleUseEnum.None)
				{
					FindAggregateByReference(replicate).UpdateSampleNameFromReplicates();
				}
			}
			else if (e.PropertyName == "GroupNumber")
			{
				var replicate = sender as MultiAnalytePoint;
				if (replicate.SampleUse != SampleUseEnum.None)
				{
					this.ReAggregateReplicate(replicate);
				}
			}
		}
		
		/// <summary>
		/// Copies the first point's identity fields onto the row that owns that point.
		/// </summary>
		private void ReplicateFirstAnalytePoint_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "SampleUse")
			{
				var analytePoint = sender as AnalytePoint;
				var replicate = FindReplicateByReference(analytePoint);
				replicate.SampleUse = analytePoint.SampleUse;
			}
			else if (e.PropertyName == "SampleName")
			{
				var analytePoint = sender as AnalytePoint;
				var replicate = FindReplicateByReference(analytePoint);
				replicate.SampleName = analytePoint.SampleName;
			}
			else if (e.PropertyName == "GroupNumber")
			{
				var analytePoint = sender as AnalytePoint;
				var replicate = FindReplicateByReference(analytePoint);
				replicate.GroupNumber = analytePoint.GroupNumber;
			}
			else if (e.PropertyName == "AssaySet")
			{
				var analytePoint = sender as AnalytePoint;
				var replicate = FindReplicateByReference(analytePoint);
				replicate.AssaySet = analytePoint.AssaySet;
			}
		}
		
		/// <summary>
		/// Maps a point change to one slot of its aggregate. The index is the point's position
		/// within its replicate, which matches the analyte slot in the aggregate's AnalytePoints;
		/// for example, a second-analyte point updates AnalytePoints[1]. Rows that sit in no
		/// aggregate are ignored.
		/// </summary>
		private void ReplicateAnalytePoint_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "Included")
			{
				int i;
				var aggy = FindAggregateByReference(sender as AnalytePoint, out i);
				if (aggy == null)
				{
					return;
				}
				aggy.UpdateAnalytePointFromReplicates(i);
				// The row's Included must be updated before the aggregate recounts, so the count
				// reflects the new row state.
				FindReplicateByReference(sender as AnalytePoint).UpdateIncludedFromAnalytePoints(this._allAnalytes);
				aggy.UpdateIncludedAndCountFromReplicates();
			}
			else if (e.PropertyName == nameof(AnalytePoint.NetMfi))
			{
				int i;
				var aggy = FindAggregateByReference(sender as AnalytePoint, out i);
				if (aggy == null)
				{
					return;
				}
				aggy.UpdateAnalytePointNetMfiAndCvFromReplicates(i);
			}
			else if (e.PropertyName == nameof(AnalytePoint.BackfitConcentration))
			{
				int i;
				var aggy = FindAggregateByReference(sender as AnalytePoint, out i);
				if (aggy == null)
				{
					return;
				}
				aggy.UpdateAnalytePointBackfitConcentrationFromReplicates(i);
			}
			else if (e.PropertyName == nameof(AnalytePoint.Concentration))
			{
				int i;
				var aggy = FindAggregateByReference(sender as AnalytePoint, out i);
				if (aggy == null)
				{
					return;
				}
				aggy.UpdateAnalytePointConcentrationAndCvFromReplicates(i);
			}
			else if (e.PropertyName == nameof(AnalytePoint.ConcentrationStatus))
			{
				int i;
				var aggy = FindAggregateByReference(sender as AnalytePoint, out i);
				if (aggy == null)
				{
					return;
				}
				aggy.UpdateAnalytePointConcentrationStatusFromReplicates(i);
			}
			else if (e.PropertyName == nameof(AnalytePoint.RecoveryPercent))
			{
				int i;
				var aggy = FindAggregateByReference(sender as AnalytePoint, out i);
				if (aggy == null)
				{
					return;
				}
				aggy.UpdateAnalytePointRecoveriesFromReplicates(i);
			}
			else if (e.PropertyName == nameof(AnalytePoint.ExpectedConcentration))
			{
				int i;
				var aggy = FindAggregateByReference(sender as AnalytePoint, out i);
				if (aggy == null)
				{
					return;
				}
				aggy.UpdateAnalytePointExpectedConcentrationFromReplicates(i);
			}
			else if (e.PropertyName == nameof(AnalytePoint.DilutionFactor))
			{
				int i;
				var aggy = FindAggregateByReference(sender as AnalytePoint, out i);
				if (aggy == null)
				{
					return;
				}
				aggy.UpdateAnalytePointDilutionFactorFromReplicates(i);
			}
			else if (e.PropertyName == nameof(AnalytePoint.ActiveFieldType))
			{
				var ap = sender as AnalytePoint;
				int i;
				var aggy = FindAggregateByReference(ap, out i);
				if (aggy == null)
				{
					return;
				}
				// These two values are copied straight across rather than computed from the
				// replicates.
				aggy.AnalytePoints[i].ActiveFieldType = ap.ActiveFieldType;
			}
			else if (e.PropertyName == nameof(AnalytePoint.AssaySet))
			{
				var ap = sender as AnalytePoint;
				int i;
				var aggy = FindAggregateByReference(ap, out i);
				if (aggy == null)
				{
					return;
				}
				aggy.AnalytePoints[i].AssaySet = ap.AssaySet;
			}
		}
		
		/// <summary>
		/// Linear search by identity across all rows; returns null when no row holds the point.
		/// </summary>
		private MultiAnalytePoint FindReplicateByReference(AnalytePoint replicateAnalytePointToFind)
		{
			foreach (var r in this._allReplicates)
			{
				if (r.AnalytePoints != null)
				{
					foreach (var ap in r.AnalytePoints)
					{
						if (ReferenceEquals(ap, replicateAnalytePointToFind))
						{
							return r;
						}
					}
				}
			}
			return null;
		}
		
		/// <summary>
		/// Removes the row from wherever it sits now and drops that aggregate if it is left empty.
		/// The row is then re-filed under its current key. For example, a row switched from Unknown
		/// to Standard group 1 leaves its Unknown aggregate and joins, or creates, the Standard
		/// group 1 aggregate.
		/// </summary>
		private void ReAggregateReplicate(MultiAnalytePoint replicate)
		{
			var aggy = FindAggregateByReference(replicate);
			if (aggy != null)
			{
				aggy.Replicates.Remove(replicate);
				if (aggy.Replicates.Count == 0)
				{
					this.Remove(aggy);
				}
				else
				{
					aggy.UpdateFromReplicates();
				}
			}
			if (replicate.SampleUse != SampleUseEnum.None)
			{
				var add = AddReplicate(replicate);
				add.IsAggregate = true;
				add.UpdateFromReplicates();
			}
		}
		
		/// <summary>
		/// Matches by reference rather than by key, so it finds the row's current aggregate even
		/// after the row's key fields have changed.
		/// </summary>
		private MultiAnalytePoint FindAggregateByReference(MultiAnalytePoint replicateToFind)
		{
			foreach (var a in this)
			{
				if (a.Replicates != null && a.Replicates.Count > 0)
				{
					foreach (var r in a.Replicates)
					{
						if (ReferenceEquals(r, replicateToFind))
						{
							return a;
						}
					}
				}
			}
			return null;
		}
		
		/// <summary>
		/// The index is -1 when the point is not found.
		/// </summary>
		private MultiAnalytePoint FindAggregateByReference(AnalytePoint replicateAnalytePointToFind, out int index)
		{
			index = -1;
			foreach (var a in this)
			{
				if (a.Replicates != null && a.Replicates.Count > 0)
				{
					foreach (var r in a.Replicates)
					{
						if (r.AnalytePoints != null)
						{
							int i = 0;
							foreach (var ap in r.AnalytePoints)
							{
								if (ReferenceEquals(ap, replicateAnalytePointToFind))
								{
									index = i;
									return a;
								}
								i++;
							}
						}
					}
				}
			}
			return null;
		}
		
		/// <summary>
		/// Standard, Control and Unknown rows match on sample use, group number and assay set.
		/// Blank ignores the group, so all blanks of one assay set share a single aggregate. Any
		/// other sample use, None included, returns null.
		/// </summary>
		private MultiAnalytePoint FindAggregateByValue(MultiAnalytePoint replicate)
		{
			foreach (var a in this)
			{
				if (replicate.SampleUse == SampleUseEnum.Standard)
				{
					if (a.SampleUse == SampleUseEnum.Standard &&
						a.GroupNumber == replicate.GroupNumber &&
						a.AssaySet == replicate.AssaySet)
					{
						return a;
					}
				}
				else if (replicate.SampleUse == SampleUseEnum.Control)
				{
					if (a.SampleUse == SampleUseEnum.Control &&
						a.GroupNumber == replicate.GroupNumber &&
						a.AssaySet == replicate.AssaySet)
					{
						return a;
					}
				}
				else if (replicate.SampleUse == SampleUseEnum.Unknown)
				{
					if (a.SampleUse == SampleUseEnum.Unknown &&
						a.GroupNumber == replicate.GroupNumber &&
						a.AssaySet == replicate.AssaySet)
					{
						return a;
					}
				}
				else if (replicate.SampleUse == SampleUseEnum.Blank)
				{
					if (a.SampleUse == SampleUseEnum.Blank &&
						a.AssaySet == replicate.AssaySet)
					{
						return a;
					}
				}
			}
			return null;
		}

		private MultiAnalytePoint AddReplicate(MultiAnalytePoint replicate)
		{
			MultiAnalytePoint aggy = null;
			
			if (replicate.SampleUse != SampleUseEnum.None)
			{
				aggy = FindAggregateByValue(replicate);
				if (aggy == null)
				{
					// A new aggregate takes the row's key fields and gets its own AnalytePoint
					// built from each of the row's points, which later recomputes fill in.
					aggy = new MultiAnalytePoint();
					aggy.AssaySet = replicate.AssaySet;
					aggy.SampleName = replicate.SampleName;
					aggy.SampleUse = replicate.SampleUse;
					aggy.GroupNumber = replicate.GroupNumber;
					aggy.AnalytePoints = new FullyObservableCollection<AnalytePoint>();
					foreach (var ap in replicate.AnalytePoints)
					{
						var newAP = new AnalytePoint(ap, false);
						aggy.AnalytePoints.Add(newAP);
						
					}
					AddAggregateBySampleUseSortValue(aggy);
				}
				AddReplicateSortedByPlateThenWell(aggy, replicate);
			}
			
			return aggy;
		}
		
		/// <summary>
		/// Inserts before the first item with a larger sort value, so ties keep their arrival
		/// order. With existing values 1, 1, 3, a new 1 goes to index 2.
		/// </summary>
		private void AddAggregateBySampleUseSortValue(MultiAnalytePoint aggy)
		{
			bool isInserted = false;
			for (var i = 0; i < Items.Count; i++)
			{
				if (Items[i].SampleUseSortValue > aggy.SampleUseSortValue)
				{
					this.Insert(i, aggy);
					isInserted = true;
					break;
				}
			}
			if (!isInserted)
			{
				this.Add(aggy);
			}
		}
		
		/// <summary>
		/// Sorts by plate converted to an integer, then by well number; a row equal on both goes
		/// after the existing rows. With existing rows (1,5) and (2,1), a new (1,7) skips index 0
		/// because 5 &lt; 7, then goes in at index 1 because plate 2 &gt; 1.
		/// </summary>
		private void AddReplicateSortedByPlateThenWell(MultiAnalytePoint aggy, MultiAnalytePoint rep)
		{
			bool isInserted = false;
			for (var i = 0; i < aggy.Replicates.Count; i++)
			{
				if (Convert.ToInt32(aggy.Replicates[i].PlateId) > Convert.ToInt32(rep.PlateId))
				{
					aggy.Replicates.Insert(i, rep);
					isInserted = true;
					break;
				}
				else if (Convert.ToInt32(aggy.Replicates[i].PlateId) == Convert.ToInt32(rep.PlateId) &&
					aggy.Replicates[i].WellNumber > rep.WellNumber)
				{
					aggy.Replicates.Insert(i, rep);
					isInserted = true;
					break;
				}
			}
			if (!isInserted)
			{
				aggy.Replicates.Add(rep);
			}
		}
	}
}
