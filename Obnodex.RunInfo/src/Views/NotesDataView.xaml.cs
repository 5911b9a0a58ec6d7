using System.Windows.Controls;

namespace Obnodex.RunInfo.Views
{
    /// <summary>
    /// Interaction logic for NotesDataView.xaml
    /// </summary>
    public partial class NotesDataView : UserControl
    {
        public NotesDataView()
        {
            InitializeComponent();
        }
    }
}
