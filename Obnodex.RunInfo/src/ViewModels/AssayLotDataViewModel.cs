using Obnodex.Core.DataClasses;
using Obnodex.Core.DataClasses.RunInfo;

namespace Obnodex.RunInfo.ViewModels
{
    /// <summary>
    /// The run information section that AssayLotDataView shows; InfoViewModel swaps its Data per run.
    /// </summary>
    public class AssayLotDataViewModel : ViewModelBase
    {
        private AssayLotDataModel _data;

        public AssayLotDataViewModel()
        {
        }

        public AssayLotDataModel Data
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
