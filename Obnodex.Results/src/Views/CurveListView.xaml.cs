using System.Windows.Controls;

namespace Obnodex.Results.Views
{
    /// <summary>
    /// Interação lógica para CurveListView.xam
    /// </summary>
    public partial class CurveListView : UserControl
    {
        /// <summary>
        /// InitializeComponent builds the XAML-declared tree; named elements are null before it.
        /// </summary>
        public CurveListView()
        {
            InitializeComponent();
        }
    }

}
