/*
 * Groups replicate AnalytePoints into aggregate AnalytePoints and keeps each aggregate in step as
 * its replicates change. The constructor puts every replicate whose SampleUse is not None into an
 * aggregate matched by sample use and group, creating aggregates as needed, and subscribes to
 * every replicate. Replicate property changes are routed to the owning aggregate's update methods.
 * SampleUse and GroupNumber changes move the replicate to another aggregate, and an aggregate's
 * Included change is pushed down to its replicates. Handlers are detached around each cascading
 * update so the two directions do not trigger each other.
 */
using Obnodex.Core.DataClasses;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace Obnodex.Curve.Models
{

	public class AggregateCollection : ObservableCollection<AnalytePoint>
	{
		#region private members

		/// <summary>
		/// Every replicate given to the constructor, including SampleUse None ones, so their
		/// handlers can be detached in ClearItems.
		/// </summary>
		private List<AnalytePoint> _allReplicatesSubscribedTo;

		#endregion

		#region someting

		public AggregateCollection(ObservableCollection<AnalytePoint> replicates)
		{
			_allReplicatesSubscribedTo = new List<AnalytePoint>();
			ObserveAll(replicates);
		}

		private void ObserveAll(ObservableCollection<AnalytePoint> replicates)
		{
			// Replicates with SampleUse None get no aggregate but are still watched, so a later
			// SampleUse change can place them.
			foreach (var r in replicates)
			{
				AddReplicate(r);
				r.PropertyChanged += ReplicatePropertyChanged;
				_allReplicatesSubscribedTo.Add(r);
			}
			// Aggregates created in AddReplicate already carry the handler; detaching first keeps
			// exactly one subscription after the recompute.
			foreach(var a in Items)
			{
				a.PropertyChanged -= AggregatePropertyChanged;
				a.UpdateAllValuesFromReplicates();
				a.PropertyChanged += AggregatePropertyChanged;
			}
		}

		~AggregateCollection()
		{
			ClearItems();
		}

		protected override void ClearItems()
		{
			if (_allReplicatesSubscribedTo != null)
			{
				// Detaches from every watched replicate so none keeps calling into this
				// collection.
				foreach (var r in _allReplicatesSubscribedTo)
				{
					r.PropertyChanged -= ReplicatePropertyChanged;
				}
				_allReplicatesSubscribedTo.Clear();
				base.ClearItems();
			}
		}

		private void AggregatePropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "Included") // got to watch for this since it's changed by the replicate property change event too, which would make an endless loop
			{
				var aggy = sender as AnalytePoint;
				// A null Included is not pushed to replicates.
				if (aggy.Included != null)
				{
					var curentState = aggy.Included.Value;
					if (aggy.Replicates != null)  // shouldn't really be null
					{
						foreach (var rep in aggy.Replicates)
						{
							// The replicate handler is detached while Included is set so
							// ReplicatePropertyChanged does not recompute this aggregate once per
							// replicate; a single recompute follows the loop.
							if (rep.Included != aggy.Included)
							{
								rep.PropertyChanged -= ReplicatePropertyChanged;
								rep.Included = curentState;
								rep.PropertyChanged += ReplicatePropertyChanged;
							}
						}
						aggy.PropertyChanged -= AggregatePropertyChanged;
						aggy.UpdateAllValuesFromReplicates();
						aggy.PropertyChanged += AggregatePropertyChanged;
					}
				}
			}
		}

		// this is called when a replicate has been done it's calculations
		private void ReplicatePropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// Included affects all aggregate values, so the aggregate is fully recomputed; other
			// properties get a targeted update.
			if (e.PropertyName == "Included")
			{
				var aggy = FindAggregateByReference(sender as AnalytePoint);
				if (aggy == null) return;
				aggy.PropertyChanged -= AggregatePropertyChanged;
				aggy.UpdateAllValuesFromReplicates();
				aggy.PropertyChanged += AggregatePropertyChanged;
			}
			else if (e.PropertyName == "NetMfi")
			{
				var aggy = FindAggregateByReference(sender as AnalytePoint);
				if (aggy == null) return;  // if no aggregate found then return as it has been disqualified and no longer exists in this collection
				aggy.UpdateNetMfiAndCvFromReplicates();
			}
			else if (e.PropertyName == "BackfitConcentration")
			{
				var aggy = FindAggregateByReference(sender as AnalytePoint);
				if (aggy == null) return;
				aggy.UpdateBackfitConcentrationsFromReplicates();
			}
			else if (e.PropertyName == "Concentration")
			{
				var aggy = FindAggregateByReference(sender as AnalytePoint);
				if (aggy == null) return;  // if no aggregate found then return as it has been disqualified and no longer exists in this collection
				aggy.UpdateConcentrationAndCvFromReplicates();
			}
			else if (e.PropertyName == "ConcentrationStatus")
			{
				var aggy = FindAggregateByReference(sender as AnalytePoint);
				if (aggy == null) return;
				aggy.UpdateConcentrationStatusFromReplicates();
			}
			else if (e.PropertyName == "RecoveryPercent")
			{
				var aggy = FindAggregateByReference(sender as AnalytePoint);
				if (aggy == null) return;
				aggy.UpdateRecoveriesFromReplicates();
			}
			else if (e.PropertyName == "SampleUse")
			{
				// A new SampleUse can mean a different aggregate or none, so the replicate is
				// moved rather than updated.
				var analytePointReplicate = sender as AnalytePoint;
				ReAggregateReplicate(analytePointReplicate);
			}
			else if (e.PropertyName == "SampleName")
			{
				var analytePointReplicate = sender as AnalytePoint;
				if (analytePointReplicate.SampleUse != SampleUseEnum.None)   // replicates without a sample use have no aggregate
				{
					var aggy = FindAggregateByReference(analytePointReplicate);
					aggy.UpdateSampleNameFromReplicates();
				}
			}
			else if (e.PropertyName == "ExpectedConcentration")
			{
				var analytePointReplicate = sender as AnalytePoint;
				if (analytePointReplicate.SampleUse != SampleUseEnum.None)   // replicates without a sample use have no aggregate
				{
					var aggy = FindAggregateByReference(analytePointReplicate);
					aggy.UpdateExpectedConcentrationFromReplicates();
				}
			}
			else if (e.PropertyName == "GroupNumber")
			{
				// GroupNumber selects the Control or Standard aggregate, so a change moves the
				// replicate.
				var analytePointReplicate = sender as AnalytePoint;
				if (analytePointReplicate.SampleUse != SampleUseEnum.None)   // replicates without a sample use have no aggregate
				{
					ReAggregateReplicate(analytePointReplicate);
				}
			}
			else if (e.PropertyName == "DilutionFactor")
			{
				var analytePointReplicate = sender as AnalytePoint;
				if (analytePointReplicate.SampleUse != SampleUseEnum.None)   // replicates without a sample use have no aggregate
				{
					var aggy = FindAggregateByReference(analytePointReplicate);
					aggy.UpdateDilutionFactorFromReplicates();
				}
			}
		}

		/// <summary>
		/// Moves a replicate to the aggregate its current values select; an aggregate left with no
		/// replicates has its handler detached and is dropped, otherwise it is recomputed.
		/// </summary>
		private void ReAggregateReplicate(AnalytePoint replicate)
		{
			// Remove replicate from old location
			var aggy = FindAggregateByReference(replicate);
			// The old aggregate is found by membership, not by values, because the replicate's
			// values have already changed.
			if (aggy != null)
			{
				aggy.Replicates.Remove(replicate);
				if (aggy.Replicates.Count == 0)
				{
					aggy.PropertyChanged -= AggregatePropertyChanged;
					Remove(aggy);
				}
				else
				{
					aggy.PropertyChanged -= AggregatePropertyChanged;
					aggy.UpdateAllValuesFromReplicates();
					aggy.PropertyChanged += AggregatePropertyChanged;
				}
			}
			// Add it to it's new revised location
			if (replicate.SampleUse != SampleUseEnum.None)
			{
				var newAggy = AddReplicate(replicate);
				newAggy.PropertyChanged -= AggregatePropertyChanged;
				newAggy.UpdateAllValuesFromReplicates();
				newAggy.PropertyChanged += AggregatePropertyChanged;
			}
		}

		/// <summary>
		/// Returns the first aggregate whose replicate list contains this replicate, or null, as
		/// for a replicate with SampleUse None.
		/// </summary>
		private AnalytePoint FindAggregateByReference(AnalytePoint replicateToFind)
		{
			foreach (var a in Items)
			{
				if (a.Replicates != null && a.Replicates.Count != 0)
				{
					foreach (var r in a.Replicates)
					{
						if (r == replicateToFind)
						{
							return a;
						}
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Control and Standard replicates match an aggregate with the same SampleUse and
		/// GroupNumber; every Unknown replicate matches the first Unknown aggregate, so all
		/// Unknowns share one; any other SampleUse returns null.
		/// </summary>
		private AnalytePoint FindAggregateByValue(AnalytePoint replicate)
		{
			foreach (var a in Items)
			{
				switch (replicate.SampleUse)
				{
					case SampleUseEnum.Control:
						if (a.SampleUse != SampleUseEnum.Control)
						{
							// continue skips to the next aggregate; break only leaves the switch.
							continue;
						}
						if (a.GroupNumber == replicate.GroupNumber)
						{
							return a;
						}
						break;
					case SampleUseEnum.Standard:
						if (a.SampleUse != SampleUseEnum.Standard)
						{
							continue;
						}
						if (a.GroupNumber == replicate.GroupNumber)
						{
							return a;
						}
						break;
					case SampleUseEnum.Unknown:
						if (a.SampleUse == SampleUseEnum.Unknown)   // only show one curl along with it's expectedconc
						{
							return a;
						}
						break;
					default:
						break;
				}
			}

			return null;
		}

		/// <summary>
		/// Returns null without adding anything when SampleUse is None; otherwise returns the
		/// aggregate that now holds the replicate.
		/// </summary>
		private AnalytePoint AddReplicate(AnalytePoint rep)
		{
			AnalytePoint aggy = null;
			if (rep.SampleUse != SampleUseEnum.None)
			{
				aggy = FindAggregateByValue(rep);
				if (aggy == null)
				{
					aggy = new AnalytePoint(rep, false);
					aggy.PropertyChanged += AggregatePropertyChanged;
					AddAggregateBySampleUseSortValue(aggy);
				}
				AddReplicateSortedByPlateThenWell(aggy, rep);
			}

			return aggy;
		}

		private void AddAggregateBySampleUseSortValue(AnalytePoint aggy)
		{
			// Inserts before the first aggregate with a strictly larger SampleUseSortValue, so
			// ties keep arrival order: with values 1, 2, 2, 3, a new 2 goes to index 3.
			bool added = false;
			for (int i = 0; i < Items.Count; i++)
			{
				if (Items[i].SampleUseSortValue > aggy.SampleUseSortValue)
				{
					Insert(i, aggy);
					added = true;
					break;
				}
			}
			if (!added)
			{
				Add(aggy);
			}
		}

		/// <summary>
		/// Keeps replicates ordered by numeric PlateId, then WellNumber. Example: with (plate 1,
		/// well 5) and (plate 2, well 3) present, adding (plate 1, well 7) passes index 0 because 5
		/// is not above 7, then inserts at index 1 because plate 2 exceeds 1.
		/// </summary>
		private void AddReplicateSortedByPlateThenWell(AnalytePoint aggy, AnalytePoint rep)
		{
			bool added = false;
			for (int i = 0; i < aggy.Replicates.Count; i++)
			{
				if (Convert.ToInt32(aggy.Replicates[i].PlateId) > Convert.ToInt32(rep.PlateId))
				{
					aggy.Replicates.Insert(i, rep);
					added = true;
					break;
				}
				else if (Convert.ToInt32(aggy.Replicates[i].PlateId) == Convert.ToInt32(rep.PlateId))
				{
					if (aggy.Replicates[i].WellNumber > rep.WellNumber)
					{
						aggy.Replicates.Insert(i, rep);
						added = true;
						break;
					}
				}
			}
			if (!added)
			{
				aggy.Replicates.Add(rep);
			}
		}

		#endregion

	}
}
