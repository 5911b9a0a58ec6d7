/*
 * Code-behind for the license dialog window; it only loads its XAML layout, and callers supply its
 * DataContext.
 */
using Obnodex.Wpf.Views;
using System.Windows;

namespace Obnodex.Wpf.Views
{
    public partial class LicenseHandlerView : Window
    {
        #region Constructors
        public LicenseHandlerView()
        {
            this.InitializeComponent();
        }
        #endregion
    }
}
