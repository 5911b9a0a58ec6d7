using System.Windows.Controls;

namespace Obnodex.RunInfo.Views
{
    /// <summary>
    /// Interaction logic for AssayLotDataView.xaml
    /// </summary>
    public partial class AssayLotDataView : UserControl
    {
        public AssayLotDataView()
        {
            InitializeComponent();
        }
    }
}
