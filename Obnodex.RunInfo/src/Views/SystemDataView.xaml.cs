using System.Windows.Controls;

namespace Obnodex.RunInfo.Views
{
    /// <summary>
    /// Interaction logic for SystemDataView.xaml
    /// </summary>
    public partial class SystemDataView : UserControl
    {
        public SystemDataView()
        {
            InitializeComponent();
        }
    }
}
