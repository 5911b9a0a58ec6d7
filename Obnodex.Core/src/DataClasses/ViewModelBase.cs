using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Obnodex.Core.DataClasses
{
    /// <summary>
    /// Base class of the view models and observable data classes: property change notification
    /// before and after a change, and the request to close the window.
    /// </summary>
    public class ViewModelBase : INotifyPropertyChanged, INotifyPropertyChanging
    {
        #region Implementation of INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The name is passed on as given, so composite names reach listeners unchanged.
        /// </summary>
        public void NotifyOnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        #region Implementation of INotifyPropertyChanging
        public event PropertyChangingEventHandler PropertyChanging;

        public void NotifyOnPropertyChanging([CallerMemberName] string propertyName = null)
        {
            PropertyChanging?.Invoke(this, new PropertyChangingEventArgs(propertyName));
        }
        #endregion

        #region Window closing
        /// <summary>
        /// Raised when the view model asks its window to close; Cancel set means it stays open.
        /// </summary>
        public event EventHandler<CancelEventArgs> WindowClosing;

        public void NotifyOnWindowClosing(CancelEventArgs e)
        {
            WindowClosing?.Invoke(this, e);
        }
        #endregion
    }
}
