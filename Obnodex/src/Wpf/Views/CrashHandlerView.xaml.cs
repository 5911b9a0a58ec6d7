using System.Windows;

namespace Obnodex.Wpf.Views
{
    /// <summary>
    /// Interaction logic for CrashHandlerView.xaml
    /// </summary>
    public partial class CrashHandlerView : Window
    {
        public CrashHandlerView()
        {
            InitializeComponent();
        }
    }
}
