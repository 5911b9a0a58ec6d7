using Obnodex.Core.DataClasses;
using Obnodex.Core.DataClasses.RunInfo;

namespace Obnodex.RunInfo.ViewModels
{
    /// <summary>
    /// The run information section that NotesDataView shows; InfoViewModel swaps its Data per run.
    /// </summary>
    public class NotesDataViewModel : ViewModelBase
    {
        private NotesDataModel _data;

        public NotesDataViewModel()
        {
        }

        public NotesDataModel Data
        {
            get { return _data; }
            set
            {
                if (_data != value)
                {
                    _data = value;
                    NotifyOnPropertyChanged("Data");
                }
            }
        }
    }
}
