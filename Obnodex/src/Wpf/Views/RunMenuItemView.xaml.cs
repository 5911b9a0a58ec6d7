using System.Windows.Controls;

namespace Obnodex.Wpf.Views
{
    /// <summary>
    /// Interaction logic for RunMenuItemView.xaml
    /// </summary>
    public partial class RunMenuItemView : UserControl
    {
        public RunMenuItemView()
        {
            // Loads the XAML for this item; the control declares no content of its own.
            this.InitializeComponent();
        }
    }
}
