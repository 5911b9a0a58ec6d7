using Obnodex.Core.DataClasses;
using Obnodex.Core.DataClasses.RunInfo;

namespace Obnodex.RunInfo.ViewModels
{
    /// <summary>
    /// The run information section that SystemDataView shows; InfoViewModel swaps its Data per run.
    /// </summary>
    public class SystemDataViewModel : ViewModelBase
    {
        private SystemDataModel _data;

        public SystemDataViewModel()
        {
        }

        public SystemDataModel Data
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
