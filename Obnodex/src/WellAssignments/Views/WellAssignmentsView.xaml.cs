/*
 * Code-behind for the well-assignments view. Besides loading the XAML, it copies a clicked
 * sample-set item's text into the view model's SelectedSampleSet before the combo box handles the
 * press.
 */
using Obnodex.WellAssignments.ViewModels;
using System.Windows.Controls;
using System.Windows.Input;

namespace Obnodex.WellAssignments.Views
{
    /// <summary>
    /// Interaction logic for WellAssignmentsView.xaml
    /// </summary>
    public partial class WellAssignmentsView : UserControl
    {
        public WellAssignmentsView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Destructor for <see cref="WellAssignmentsView"/>
        /// </summary>
        ~WellAssignmentsView()
        {
        }

        private void ComboBoxSampleSet_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is ComboBoxItem item)
            {
                // A DataContext of another type makes this cast throw. A null DataContext passes
                // the cast and is skipped by the check below.
                WellAssignmentsViewModel viewModel = (WellAssignmentsViewModel)DataContext;
                if (viewModel != null)
                {
                    // The item's content is converted to text, so the selection is stored by its
                    // displayed string.
                    viewModel.SelectedSampleSet = item.Content.ToString();
                }
            }
        }
    }
}
