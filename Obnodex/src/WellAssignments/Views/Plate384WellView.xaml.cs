/*
 * Code-behind that only loads the 384-well plate layout declared in XAML.
 */
using System.Windows.Controls;
namespace Obnodex.WellAssignments.Views
{
    /// <summary>
    /// Interaction logic for Plate384WellView.xaml
    /// </summary>
    public partial class Plate384WellView : UserControl
    {
        public Plate384WellView()
        {
            InitializeComponent();
        }              
    }
}
