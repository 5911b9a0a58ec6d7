/*
 * Backs a run information panel made of six sections, each with its own child view model that
 * receives data when a run is set, plus a flag saying whether the section is expanded. Data comes
 * either from a run model, through InfoHelper.CreateInfoFromRun, or from stored run data that
 * already carries the info sections. Changes to the expand flags feed the undo history:
 * InfoViewModel_PropertyChanging records the flag name and old value before each change, and
 * HistoryAction later replays such a pair, returning the value it replaced so the step can be
 * reversed in turn. The handler is attached only from OnSetRunData, so flag changes are recorded
 * only after run data has been set once.
 */
using Obnodex.Core.DataClasses;
using Obnodex.Core.DataClasses.RunInfo;
using Obnodex.Core.LuminexCsv.Models;
using System;
using System.ComponentModel;
using System.Linq;

namespace Obnodex.RunInfo.ViewModels
{
    public class InfoViewModel : RunViewModelBase
    {
        #region Fields
        /// <summary>
        /// One child view model per section; they are created once in the constructor and not
        /// reassigned afterwards, only their Data is replaced when a run or run data is set, so
        /// bindings to the properties below stay valid across runs.
        /// </summary>
        private SystemDataViewModel _systemDataViewModel;
        private BatchSampleDataViewModel _batchSampleDataViewModel;
        private NotesDataViewModel _notesDataViewModel;
        private CalibrationDataViewModel _calibrationDataViewModel;
        private AssayLotDataViewModel _assayLotDataViewModel;
        private WarningsAndErrorsDataViewModel _warningsAndErrorsDataViewModel;

        /// <summary>
        /// Initial layout: system info and notes start expanded, the other four sections start
        /// collapsed; the warnings flag is overwritten on each load.
        /// </summary>
        private bool _isSystemInfoExpanded = true;
        private bool _isBatchInfoExpanded;
        private bool _isCalibrationInfoExpanded;
        private bool _isAssayLotInfoExpanded;
        private bool _isNotesExpanded = true;
        private bool _isWarningErrorsExpanded;

        /// <summary>
        /// NotifyOnPropertyChanging is called while the field still holds the old value, which lets
        /// a PropertyChanging handler such as InfoViewModel_PropertyChanging read the value being
        /// replaced; both notifications fire on every assignment, even when the value is unchanged.
        /// </summary>
        public bool IsSystemInfoExpanded
        {
            get
            {
                return _isSystemInfoExpanded;
            }
            set
            {
                NotifyOnPropertyChanging(nameof(IsSystemInfoExpanded));

                _isSystemInfoExpanded = value;

                NotifyOnPropertyChanged(nameof(IsSystemInfoExpanded));
            }
        }
        public bool IsBatchInfoExpanded
        {
            get
            {
                return _isBatchInfoExpanded;
            }
            set
            {
                NotifyOnPropertyChanging(nameof(IsBatchInfoExpanded));

                _isBatchInfoExpanded = value;

                NotifyOnPropertyChanged(nameof(IsBatchInfoExpanded));
            }
        }
        public bool IsCalibrationInfoExpanded
        {
            get
            {
                return _isCalibrationInfoExpanded;
            }
            set
            {
                NotifyOnPropertyChanging(nameof(IsCalibrationInfoExpanded));

                _isCalibrationInfoExpanded = value;

                NotifyOnPropertyChanged(nameof(IsCalibrationInfoExpanded));
            }
        }
        public bool IsAssayLotInfoExpanded
        {
            get
            {
                return _isAssayLotInfoExpanded;
            }
            set
            {
                NotifyOnPropertyChanging(nameof(IsAssayLotInfoExpanded));

                _isAssayLotInfoExpanded = value;

                NotifyOnPropertyChanged(nameof(IsAssayLotInfoExpanded));
            }
        }
        public bool IsNotesExpanded
        {
            get
            {
                return _isNotesExpanded;
            }
            set
            {
                NotifyOnPropertyChanging(nameof(IsNotesExpanded));

                _isNotesExpanded = value;

                NotifyOnPropertyChanged(nameof(IsNotesExpanded));
            }
        }
        public bool IsWarningErrorsExpanded
        {
            get
            {
                return _isWarningErrorsExpanded;
            }
            set
            {
                NotifyOnPropertyChanging(nameof(IsWarningErrorsExpanded));

                _isWarningErrorsExpanded = value;

                NotifyOnPropertyChanged(nameof(IsWarningErrorsExpanded));
            }
        }
        #endregion Fields

        #region Constructors
        /// <summary>
        /// Creates the six child view models up front so the read-only properties below are not
        /// null even before any run is set.
        /// </summary>
        public InfoViewModel() : base ()
        {
            _systemDataViewModel = new SystemDataViewModel();
            _batchSampleDataViewModel = new BatchSampleDataViewModel();
            _notesDataViewModel = new NotesDataViewModel();
            _calibrationDataViewModel = new CalibrationDataViewModel();
            _assayLotDataViewModel = new AssayLotDataViewModel();
            _warningsAndErrorsDataViewModel = new WarningsAndErrorsDataViewModel();
        }
        #endregion Constructors

        #region Properties
        public SystemDataViewModel SystemDataViewModel => _systemDataViewModel;
        public BatchSampleDataViewModel BatchSampleDataViewModel => _batchSampleDataViewModel;
        public NotesDataViewModel NotesDataViewModel => _notesDataViewModel;
        public CalibrationDataViewModel CalibrationDataViewModel => _calibrationDataViewModel;
        public AssayLotDataViewModel AssayLotDataViewModel => _assayLotDataViewModel;
        public WarningsAndErrorsDataViewModel WarningsAndErrorsDataViewModel => _warningsAndErrorsDataViewModel;

        #endregion Properties

        #region Methods
        /// <summary>
        /// Applies one undo or redo step. state is expected to be a string array of property name
        /// and value text, as built by InfoViewModel_PropertyChanging; the method returns the same
        /// kind of pair holding the value it overwrote, tagged with RunName, so the caller can keep
        /// it as the opposite step. Example: state {"IsNotesExpanded","False"} while the flag is
        /// true gives ret {"IsNotesExpanded","True"} and the flag becomes false. An empty array
        /// returns null.
        /// </summary>
        public override object HistoryAction(object state)
        {
            string[] ret = { "", "" };
            var values = state as string[];

            if (values.Length > 0)
            {
                // The pause flag is raised around the property write; that write still goes
                // through the setter's change notifications, so an attached
                // InfoViewModel_PropertyChanging runs and calls UndoStackPush while the pause is
                // on.
                UndoRedoHistoryPause = true;

                // A name matching none of the six flags changes nothing and leaves ret as two
                // empty strings, which are still returned in the tuple.
                switch (values[0])
                {
                    case nameof(IsSystemInfoExpanded):
                        ret[0] = nameof(IsSystemInfoExpanded);
                        ret[1] = IsSystemInfoExpanded.ToString();
                        // Convert.ToBoolean parses the "True" or "False" text that bool.ToString
                        // produced when the entry was recorded.
                        IsSystemInfoExpanded = Convert.ToBoolean(values[1]);
                        break;
                    case nameof(IsBatchInfoExpanded):
                        ret[0] = nameof(IsBatchInfoExpanded);
                        ret[1] = IsBatchInfoExpanded.ToString();
                        IsBatchInfoExpanded = Convert.ToBoolean(values[1]);
                        break;
                    case nameof(IsCalibrationInfoExpanded):
                        ret[0] = nameof(IsCalibrationInfoExpanded);
                        ret[1] = IsCalibrationInfoExpanded.ToString();
                        IsCalibrationInfoExpanded = Convert.ToBoolean(values[1]);
                        break;
                    case nameof(IsAssayLotInfoExpanded):
                        ret[0] = nameof(IsAssayLotInfoExpanded);
                        ret[1] = IsAssayLotInfoExpanded.ToString();
                        IsAssayLotInfoExpanded = Convert.ToBoolean(values[1]);
                        break;
                    case nameof(IsNotesExpanded):
                        ret[0] = nameof(IsNotesExpanded);
                        ret[1] = IsNotesExpanded.ToString();
                        IsNotesExpanded = Convert.ToBoolean(values[1]);
                        break;
                    case nameof(IsWarningErrorsExpanded):
                        ret[0] = nameof(IsWarningErrorsExpanded);
                        ret[1] = IsWarningErrorsExpanded.ToString();
                        IsWarningErrorsExpanded = Convert.ToBoolean(values[1]);
                        break;
                }

                UndoRedoHistoryPause = false;

                return Tuple.Create<string, object>(RunName, ret);
            }
            else return null;
        }

        /// <summary>
        /// Loads the sections from a run model through InfoHelper; a null run leaves the previous
        /// data in place. Unlike OnSetRunData, the undo handler is not detached here, so if an
        /// earlier OnSetRunData call attached it, the warnings flag change below goes onto the undo
        /// stack.
        /// </summary>
        protected override void OnSetRun(RunModel run)
        {
            if (run != null)
            {
                var infoData = InfoHelper.CreateInfoFromRun(run);

                _systemDataViewModel.Data = infoData.SystemData;
                _batchSampleDataViewModel.Data = infoData.BatchSampleData;
                _calibrationDataViewModel.Data = infoData.CalibrationData;
                _assayLotDataViewModel.Data = infoData.AssayLotData;
                _notesDataViewModel.Data = infoData.NotesData;
                _warningsAndErrorsDataViewModel.Data = infoData.WarningsAndErrorsData;

                // The warnings section is expanded exactly when the loaded data has warnings or
                // errors, so a run with problems opens with them visible; the other flags keep
                // their current values.
                IsWarningErrorsExpanded = _warningsAndErrorsDataViewModel.Data.HasWarningsAndErrors;
            }
        }

        /// <summary>
        /// Loads the sections from stored run data after the base class has handled it.
        /// </summary>
        protected override void OnSetRunData(RunData runData)
        {
            base.OnSetRunData(runData);

            // Detaching first keeps the warnings flag update below out of the undo history, and
            // removing before adding keeps a single subscription however often this runs, since
            // removing a handler that is not attached does nothing.
            PropertyChanging -= InfoViewModel_PropertyChanging;

            // With null run data or missing info data the sections keep their previous data, yet
            // the handler is still attached afterwards.
            if (runData != null && runData.InfoData != null)
            {
                _systemDataViewModel.Data = runData.InfoData.SystemData;
                _batchSampleDataViewModel.Data = runData.InfoData.BatchSampleData;
                _calibrationDataViewModel.Data = runData.InfoData.CalibrationData;
                _assayLotDataViewModel.Data = runData.InfoData.AssayLotData;
                _notesDataViewModel.Data = runData.InfoData.NotesData;
                _warningsAndErrorsDataViewModel.Data = runData.InfoData.WarningsAndErrorsData;

                IsWarningErrorsExpanded = _warningsAndErrorsDataViewModel.Data.HasWarningsAndErrors;
            }

            PropertyChanging += InfoViewModel_PropertyChanging;
        }

        /// <summary>
        /// Records the value a flag is about to lose: builds the pair of property name and current
        /// value text and pushes it, tagged with RunName, onto the undo stack in the same shape
        /// HistoryAction accepts.
        /// </summary>
        private void InfoViewModel_PropertyChanging(object sender, PropertyChangingEventArgs e)
        {
            string[] ret = { "", "" };

            switch (e.PropertyName)
            {
                case nameof(IsSystemInfoExpanded):
                    ret[0] = nameof(IsSystemInfoExpanded);
                    ret[1] = IsSystemInfoExpanded.ToString();
                    break;
                case nameof(IsBatchInfoExpanded):
                    ret[0] = nameof(IsBatchInfoExpanded);
                    ret[1] = IsBatchInfoExpanded.ToString();
                    break;
                case nameof(IsCalibrationInfoExpanded):
                    ret[0] = nameof(IsCalibrationInfoExpanded);
                    ret[1] = IsCalibrationInfoExpanded.ToString();
                    break;
                case nameof(IsAssayLotInfoExpanded):
                    ret[0] = nameof(IsAssayLotInfoExpanded);
                    ret[1] = IsAssayLotInfoExpanded.ToString();
                    break;
                case nameof(IsNotesExpanded):
                    ret[0] = nameof(IsNotesExpanded);
                    ret[1] = IsNotesExpanded.ToString();
                    break;
                case nameof(IsWarningErrorsExpanded):
                    ret[0] = nameof(IsWarningErrorsExpanded);
                    ret[1] = IsWarningErrorsExpanded.ToString();
                    break;
            }

            // Only a property outside the six flags leaves an empty string here, since
            // bool.ToString never returns one, so changes to any other property are not recorded.
            if (ret.Contains(string.Empty))
            {
                return;
            }

            var message = Tuple.Create<string, object>(RunName, ret);

            UndoStackPush(message, true);
        }
        #endregion Methods
    }
}
