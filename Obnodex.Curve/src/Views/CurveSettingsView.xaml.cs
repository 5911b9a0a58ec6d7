using System.Windows;
using System.Windows.Controls;

namespace Obnodex.Curve.Views
{
	/// <summary>
	/// Interaction logic for CurveSettingsView.xaml
	/// </summary>
	public partial class CurveSettingsView : UserControl
	{
		/// <summary>
		/// No code-behind logic; the view only loads its XAML.
		/// </summary>
		public CurveSettingsView()
		{
			InitializeComponent();
		}
	}
}
