using System.Windows.Controls;
namespace Obnodex.WellAssignments.Views
{
    /// <summary>
    /// Interaction logic for Plate96WellView.xaml
    /// </summary>
    public partial class Plate96WellView : UserControl
    {
        public Plate96WellView()
        {
            // Loads the ListView named wellplate declared in the XAML.
            InitializeComponent();
        }              
    }
}
