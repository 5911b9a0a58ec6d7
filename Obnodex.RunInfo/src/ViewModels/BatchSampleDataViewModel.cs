using Obnodex.Core.DataClasses;
using Obnodex.Core.DataClasses.RunInfo;

namespace Obnodex.RunInfo.ViewModels
{
    /// <summary>
    /// The run information section that BatchSampleDataView shows; InfoViewModel swaps its Data per run.
    /// </summary>
    public class BatchSampleDataViewModel : ViewModelBase
    {
        private BatchSampleDataModel _data;

        public BatchSampleDataViewModel()
        {
        }

        public BatchSampleDataModel Data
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
