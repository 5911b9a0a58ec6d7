/*
 * Holds the seven chart display options of the curve builder and exposes its buttons as commands
 * that do nothing but raise events. Each option setter is silent when the value is unchanged.
 * Otherwise it raises its changing notice while the old value is still stored, then stores the new
 * one and raises the changed notice. UpdateValuesFromModel pushes stored options through those
 * same setters. The defaults match CurveViewModel's: logarithmic X axis on, logarithmic Y axis
 * off, and every series shown.
 */
using Jaldevan.Core;
using Newtonsoft.Json;
using Obnodex.Core.DataClasses;
using System;
using System.Windows.Input;

namespace Obnodex.Curve.ViewModels
{
    /// <summary>
    /// The chart's display options. Each option raises PropertyChanging before it changes (the
    /// curve builder snapshots this view model for undo) and PropertyChanged after. The apply-to-all
    /// commands only raise their events; the curve builder copies the option to every analyte.
    /// </summary>
    public class GraphSettingsViewModel : ViewModelBase
    {
        #region Backing Values
        private bool _logarithmicXAxis = true;
        private bool _logarithmicYAxis;
        private bool _showUnknowns = true;
        private bool _showExpectedControls = true;
        private bool _showObservedControls = true;
        private bool _showExpectedStandards = true;
        private bool _showObservedStandards = true;
        #endregion Backing Values

        /// <summary>
        /// Each command wraps a lambda that invokes its event through ?., so running a command with
        /// no subscriber does nothing; the command parameter is ignored.
        /// </summary>
        public GraphSettingsViewModel()
        {
            CopyChartImageToClipboardCommand = new RelayCommand(o => CopyChartImageToClipboardRequested?.Invoke());
            ApplyToAllShowUnknownsCommand = new RelayCommand(o => ApplyToAllShowUnknownsRequested?.Invoke());
            ApplyToAllShowExpectedControlsCommand = new RelayCommand(o => ApplyToAllShowExpectedControlsRequested?.Invoke());
            ApplyToAllShowObservedControlsCommand = new RelayCommand(o => ApplyToAllShowObservedControlsRequested?.Invoke());
            // One event covers the standards; there is no separate apply-to-all event for the
            // expected and the observed standards flags.
            ApplyToAllShowStandardsCommand = new RelayCommand(o => ApplyToAllShowStandardsRequested?.Invoke());
            ApplyToAllLogXAxisCommand = new RelayCommand(o => ApplyToAllLogXAxisRequested?.Invoke());
            ApplyToAllLogYAxisCommand = new RelayCommand(o => ApplyToAllLogYAxisRequested?.Invoke());
        }

        #region Properties
        public bool LogarithmicXAxis
        {
            get => _logarithmicXAxis;
            set
            {
                if (_logarithmicXAxis != value)
                {
                    // Raised before the field changes, so a listener reading LogarithmicXAxis
                    // inside its handler still sees the old value; every option setter below keeps
                    // this same order.
                    NotifyOnPropertyChanging("LogarithmicXAxis");
                    _logarithmicXAxis = value;
                    NotifyOnPropertyChanged("LogarithmicXAxis");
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
                    NotifyOnPropertyChanging("LogarithmicYAxis");
                    _logarithmicYAxis = value;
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
                    NotifyOnPropertyChanging("ShowUnknowns");
                    _showUnknowns = value;
                    NotifyOnPropertyChanged("ShowUnknowns");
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
                    NotifyOnPropertyChanging("ShowExpectedControls");
                    _showExpectedControls = value;
                    NotifyOnPropertyChanged("ShowExpectedControls");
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
                    NotifyOnPropertyChanging("ShowObservedControls");
                    _showObservedControls = value;
                    NotifyOnPropertyChanged("ShowObservedControls");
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
                    NotifyOnPropertyChanging("ShowExpectedStandards");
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
                    NotifyOnPropertyChanging("ShowObservedStandards");
                    _showObservedStandards = value;
                    NotifyOnPropertyChanged("ShowObservedStandards");
                }
            }
        }
        #endregion Properties

        #region Commands
        /// <summary>
        /// JsonIgnore keeps the commands out of Newtonsoft.Json serialization, so the serialized
        /// form carries the option values and not command objects. The constructor builds the
        /// commands anew in any case.
        /// </summary>
        [JsonIgnore]
        public ICommand CopyChartImageToClipboardCommand { get; }

        [JsonIgnore]
        public ICommand ApplyToAllShowUnknownsCommand { get; }

        [JsonIgnore]
        public ICommand ApplyToAllShowExpectedControlsCommand { get; }

        [JsonIgnore]
        public ICommand ApplyToAllShowObservedControlsCommand { get; }

        [JsonIgnore]
        public ICommand ApplyToAllShowStandardsCommand { get; }

        [JsonIgnore]
        public ICommand ApplyToAllLogXAxisCommand { get; }

        [JsonIgnore]
        public ICommand ApplyToAllLogYAxisCommand { get; }
        #endregion Commands

        /// <summary>
        /// None of these events passes a value, so the option in question has to be read from this
        /// view model.
        /// </summary>
        public event Action CopyChartImageToClipboardRequested;
        public event Action ApplyToAllShowUnknownsRequested;
        public event Action ApplyToAllShowExpectedControlsRequested;
        public event Action ApplyToAllShowObservedControlsRequested;
        public event Action ApplyToAllShowStandardsRequested;
        public event Action ApplyToAllLogXAxisRequested;
        public event Action ApplyToAllLogYAxisRequested;

        /// <summary>
        /// Loads the options stored for an analyte's assay set; each one that differs raises its
        /// notices as a user change would.
        /// </summary>
        public void UpdateValuesFromModel(GraphSetting graphSetting)
        {
            // A null graphSetting throws at this first assignment, before any option changes. The
            // options are applied one at a time, so a listener handling one notice sees the
            // options already assigned with new values and the rest still old.
            LogarithmicXAxis = graphSetting.LogarithmicXAxis;
            LogarithmicYAxis = graphSetting.LogarithmicYAxis;
            ShowUnknowns = graphSetting.ShowUnknowns;
            ShowExpectedControls = graphSetting.ShowExpectedControls;
            ShowObservedControls = graphSetting.ShowObservedControls;
            ShowExpectedStandards = graphSetting.ShowExpectedStandards;
            ShowObservedStandards = graphSetting.ShowObservedStandards;
        }
    }
}
