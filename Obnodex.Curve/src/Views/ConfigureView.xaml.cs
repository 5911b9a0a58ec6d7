using System.Windows;
using System.Windows.Controls;

namespace Obnodex.Curve.Views
{
	/// <summary>
	/// Interaction logic for ConfigureView.xaml
	/// </summary>
	public partial class ConfigureView : UserControl
	{

		/// <summary>
		/// No code-behind logic; the view only loads its XAML.
		/// </summary>
		public ConfigureView()
		{
			InitializeComponent();
		}
	}
}
