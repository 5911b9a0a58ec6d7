using Obnodex.Core.DataClasses;
using Obnodex.Core.DataClasses.RunInfo;

namespace Obnodex.RunInfo.ViewModels
{
    /// <summary>
    /// The run information section that CalibrationDataView shows; InfoViewModel swaps its Data per run.
    /// </summary>
    public class CalibrationDataViewModel : ViewModelBase
    {
        private CalibrationDataModel _data;

        public CalibrationDataViewModel()
        {
        }

        public CalibrationDataModel Data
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
