/*
 * A view model for one assay set: its name, an expandable group state and a notifying collection
 * of curve-and-analyte entries.
 */
using Obnodex.Core.DataClasses;

namespace Obnodex.Results.ViewModels
{
    public class AssayAndCurveAnalyte : ViewModelBase
    {        

        bool _isExpanded = true;
        
        public string AssaySet { get; set; }

        public FullyObservableCollection<CurveAndAnalyte> CurveAndAnalytes { get; set; }

        public bool IsExpanded
            {
            get { return _isExpanded; }
            set
            {
                // No equality check, so assigning the same value still raises both the changing
                // and the changed notifications.
                NotifyOnPropertyChanging("IsExpanded");
                _isExpanded = value;
                NotifyOnPropertyChanged("IsExpanded");
            }

          

            }
        }
    }
