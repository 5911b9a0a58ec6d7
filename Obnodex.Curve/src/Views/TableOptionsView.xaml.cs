using System.Windows;
using System.Windows.Controls;

namespace Obnodex.Curve.Views
{
	/// <summary>
	/// Interaction logic for TableOptionsView.xaml
	/// </summary>
	public partial class TableOptionsView : UserControl
	{
		/// <summary>
		/// No code-behind logic; the view only loads its XAML.
		/// </summary>
		public TableOptionsView()
		{
			InitializeComponent();
		}
	}
}
