/*
 * A view model that holds an analyte collection and a collection of assay groups, each holding its
 * curve entries, for display as a list.
 */
using Obnodex.Core.DataClasses;

namespace Obnodex.Results.ViewModels
{
    public class CurveListViewModel : ViewModelBase
    {
        private FullyObservableCollection<AssayAndCurveAnalyte> _assatAndCurveAnalytes = null;

        public CurveListViewModel()
        {
          
        }

        public FullyObservableCollection<AnalyteModel> Analytes
        {
            get; set;

        }

        /// <summary>
        /// Only this property notifies on change; replacing Analytes raises no notification.
        /// </summary>
        public FullyObservableCollection<AssayAndCurveAnalyte> AssayCurveAnalyte
        {


            get { return _assatAndCurveAnalytes; }
            set
            {
                // Assigning the same collection instance raises nothing, and edits inside a
                // collection never reach this setter.
                if (_assatAndCurveAnalytes != value)
                {
                    _assatAndCurveAnalytes = value;
                    NotifyOnPropertyChanged("AssayCurveAnalyte");
                }
            }
        }



     

    }
   
}
