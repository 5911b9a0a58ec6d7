using System.Windows.Controls;

namespace Obnodex.Results.Views
{
    /// <summary>
    /// Lógica interna para FieldSelectorView.xaml
    /// </summary>
    public partial class FieldSelectorView : UserControl
    {
        /// <summary>
        /// InitializeComponent builds the XAML-declared tree; named elements are null before it.
        /// </summary>
        public FieldSelectorView()
        {
            InitializeComponent();
        }

    }
}
