using System.Windows.Controls;

namespace Obnodex.RunInfo.Views
{
    /// <summary>
    /// Interaction logic for CalibrationDataView.xaml
    /// </summary>
    public partial class CalibrationDataView : UserControl
    {
        public CalibrationDataView()
        {
            InitializeComponent();
        }
    }
}
