using System.Windows.Controls;

namespace Obnodex.Results.Views
{
    /// <summary>
    /// Interação lógica para TableMultiOptionsView.xaml
    /// </summary>
    public partial class TableMultiOptionsView : UserControl
    {
        /// <summary>
        /// InitializeComponent builds the XAML-declared tree; named elements are null before it.
        /// </summary>
        public TableMultiOptionsView()
        {
            InitializeComponent();
        }
    }
}
