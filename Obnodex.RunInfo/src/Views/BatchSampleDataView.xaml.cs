using System.Windows.Controls;

namespace Obnodex.RunInfo.Views
{
    /// <summary>
    /// Interaction logic for BatchSampleDataView.xaml
    /// </summary>
    public partial class BatchSampleDataView : UserControl
    {
        public BatchSampleDataView()
        {
            InitializeComponent();
        }
    }
}
