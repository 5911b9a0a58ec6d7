using System.Windows;

namespace Obnodex.Wpf.Views
{
    public partial class MainWindowView : Window
    {
        #region Constructors
        /// <summary>
        /// Initializes a new instance of the MainWindowView class
        /// </summary>
        public MainWindowView()
        {
            // Builds the named elements declared in the XAML before the window is used.
            this.InitializeComponent();
        }

        #endregion Constructors
    }
}
