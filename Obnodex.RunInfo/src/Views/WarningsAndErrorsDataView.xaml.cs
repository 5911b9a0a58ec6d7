/*
 * Code-behind that only loads the XAML markup through InitializeComponent; the view holds no logic
 * of its own.
 */
using System.Windows.Controls;

namespace Obnodex.RunInfo.Views
{
    /// <summary>
    /// Interaction logic for WarningsAndErrorsDataView.xaml
    /// </summary>
    public partial class WarningsAndErrorsDataView : UserControl
    {
        public WarningsAndErrorsDataView()
        {
            InitializeComponent();
        }
    }
}
