using Obnodex.Core.DataClasses;
using Obnodex.Core.DataClasses.RunInfo;

namespace Obnodex.RunInfo.ViewModels
{
    /// <summary>
    /// The run information section that WarningsAndErrorsDataView shows; InfoViewModel swaps its Data per run.
    /// </summary>
    public class WarningsAndErrorsDataViewModel : ViewModelBase
    {
        private WarningsAndErrorsDataModel _data;

        public WarningsAndErrorsDataViewModel()
        {
        }

        public WarningsAndErrorsDataModel Data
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
