/*
 * Holds a plate as rows of well view models and turns three click commands into well selection. A
 * plain click selects a single well, a Control click toggles one well and keeps the others, and a
 * Shift click selects the rectangle between an anchor well and the clicked well. Each handler
 * updates LastSelectedWell, which the Shift handler uses as its anchor, and then raises a
 * property-changed notification named after the handler. Subclasses fill WellRow through
 * Initialize, which both constructors call before creating the commands. CleanUp asks each row to
 * clean up and then drops the plate's references.
 */
using Obnodex.Core;
using Obnodex.Core.DataClasses;
using Obnodex.Wpf.Commands;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

namespace Obnodex.WellAssignments.ViewModels
{
    public abstract class PlateViewModelBase : ViewModelBase, IChildrenDisposableViewModel
    {
        public ICommand ControlModifiedLeftButtonDownCommand { get; private set; }

        public ICommand LeftButtonDownCommand { get; private set; }

        public ICommand ShiftModifiedLeftButtonDownCommand { get; private set; }

        public int PlateId { get; set; }

        private bool _showAll = true;

        public bool ShowAll
        {
            get { return _showAll; }
            set
            {
                if (_showAll != value)
                {
                    _showAll = value;
                    // The notification is raised only when the value actually changes.
                    NotifyOnPropertyChanged("ShowAll");
                }
            }
        }

        private FullyObservableCollection<WellRowViewModel> _wellRow = new FullyObservableCollection<WellRowViewModel>();

        public WellViewModel LastSelectedWell { get; set; }

        public FullyObservableCollection<WellRowViewModel> WellRow
        {
            get { return _wellRow; }
            set
            {
                // Replacing the collection raises no property-changed notification.
                if (value != _wellRow)
                {
                    _wellRow = value;
                }
            }
        }

        public List<WellViewModel> SelectedWells
        {
            get
            {
                // The query walks rows in order and collects each row's selected wells, row by
                // row.
                var selectedWells = WellRow.SelectMany(wr => wr.Wells.Where(well => well.IsSelected));

                // With nothing selected the result is an empty list, never null, and each read
                // builds a new list.
                if (selectedWells.Any())
                {
                    return selectedWells.ToList();
                }
                else
                {
                    return new List<WellViewModel>();
                }
            }
        }

        public PlateViewModelBase()
        {
            // Initialize is abstract and runs inside the base constructor, so an override runs
            // before any subclass constructor body and cannot rely on state set there.
            Initialize();
            LeftButtonDownCommand = new RelayCommand(LeftButtonDown);
            ShiftModifiedLeftButtonDownCommand = new RelayCommand(ShiftModifiedLeftButtonDown);
            ControlModifiedLeftButtonDownCommand = new RelayCommand(ControlModifiedLeftButtonDown);
            
        }

        public PlateViewModelBase(int plateId)
        {
            PlateId = plateId;
            Initialize();
            LeftButtonDownCommand = new RelayCommand(LeftButtonDown);
            ShiftModifiedLeftButtonDownCommand = new RelayCommand(ShiftModifiedLeftButtonDown);
            ControlModifiedLeftButtonDownCommand = new RelayCommand(ControlModifiedLeftButtonDown);
        }

        ~PlateViewModelBase()
        {
        }

        private void ControlModifiedLeftButtonDown(object clickedWell)
        {
            var well = clickedWell as WellViewModel;
            // Only the clicked well flips. The anchor moves to this well even when the click
            // deselects it.
            well.IsSelected = !well.IsSelected;
            LastSelectedWell = well;
            NotifyOnPropertyChanged("ControlModifiedLeftButtonDown");
        }

        private void LeftButtonDown(object clickedWell)
        {
            // A plain click first clears every well on the plate.
            foreach (var wellRow in WellRow)
            {
                foreach (var well in wellRow.Wells)
                {
                    well.IsSelected = false;
                }
            }
            // A null argument leaves the plate cleared and removes the anchor.
            if (clickedWell != null)
            {
                var well = clickedWell as WellViewModel;
                // Every well was just cleared, so this toggle always leaves the clicked well
                // selected.
                well.IsSelected = !well.IsSelected;
                LastSelectedWell = well;
            }
            else
            {
                LastSelectedWell = null;
            }
            NotifyOnPropertyChanged("LeftButtonDown");
        }

        private void ShiftModifiedLeftButtonDown(object clickedWell)
        {
            foreach (var wellRow in WellRow)
            {
                foreach (var well in wellRow.Wells)
                {
                    well.IsSelected = false;
                }
            }
            // The bounds are the row and column minimum and maximum of the anchor and the clicked
            // well. For example, an anchor at row 1, column 2 and a click at row 3, column 0
            // select rows 1 to 3 and columns 0 to 2. The anchor stays where it is, so repeated
            // Shift clicks all measure from the same well.
            if (LastSelectedWell != null)
            {
                var clickedWellIndex = clickedWell as WellViewModel;
                var upperColBound = clickedWellIndex.Column > LastSelectedWell.Column ? clickedWellIndex.Column : LastSelectedWell.Column;
                var lowerColBound = clickedWellIndex.Column < LastSelectedWell.Column ? clickedWellIndex.Column : LastSelectedWell.Column;
                var upperRowBound = clickedWellIndex.Row > LastSelectedWell.Row ? clickedWellIndex.Row : LastSelectedWell.Row;
                var lowerRowBound = clickedWellIndex.Row < LastSelectedWell.Row ? clickedWellIndex.Row : LastSelectedWell.Row;

                foreach (var selWell in WellRow.SelectMany(wr => wr.Wells).Where(wrf => wrf.Row <= upperRowBound && wrf.Row >= lowerRowBound).Where(sw => sw.Column <= upperColBound && sw.Column >= lowerColBound))
                {
                    selWell.IsSelected = true;
                }
            }
            else
            {
                // With no anchor, a Shift click behaves like a plain click and makes the clicked
                // well the anchor.
                var well = clickedWell as WellViewModel;
                well.IsSelected = !well.IsSelected;
                LastSelectedWell = well;
            }
            NotifyOnPropertyChanged("ShiftModifiedLeftButtonDown");
        }

        public void CleanUp()
        {
            // Each row is cleaned before WellRow is set to null. After that, SelectedWells and the
            // click handlers must not run on this plate again.
            foreach (var wellRow in WellRow)
            {
                wellRow.CleanUp();
            }

            for (int i = 0; i < SelectedWells.Count; i++)
            {
                SelectedWells[i] = null;
            }

            LastSelectedWell = null;
            WellRow = null;
        }

        /// <summary>
        /// Initializes a new well assignment filled with empty wells.
        /// </summary>
        public abstract void Initialize();
    }
}
