using System.Windows.Controls;

namespace Obnodex.Results.Views
{
    /// <summary>
    /// Interação lógica para ResultsView.xam
    /// </summary>
    public partial class ResultsView : UserControl
    {
        /// <summary>
        /// InitializeComponent builds the XAML-declared tree; named elements are null before it.
        /// </summary>
        public ResultsView()
        {
            InitializeComponent();
        }
    }

}
