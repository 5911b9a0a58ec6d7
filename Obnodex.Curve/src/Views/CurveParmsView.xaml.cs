using System.Windows;
using System.Windows.Controls;

namespace Obnodex.Curve.Views
{
	/// <summary>
	/// Interaction logic for CurveParmsView.xaml
	/// </summary>
	public partial class CurveParmsView : UserControl
	{
		/// <summary>
		/// Only loads the labels that show curve parameter values.
		/// </summary>
		public CurveParmsView()
		{
			InitializeComponent();
		}
	}
}
