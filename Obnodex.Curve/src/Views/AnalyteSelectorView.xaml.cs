/*
 * Code-behind for the analyte selector control; it only loads its XAML layout and adds no
 * behavior.
 */
using Obnodex.Curve.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace Obnodex.Curve.Views
{
	/// <summary>
	/// Interaction logic for AnalyteSelectorView.xaml
	/// </summary>
	public partial class AnalyteSelectorView : UserControl
	{


		public AnalyteSelectorView()
		{
			InitializeComponent();
		}
	};

}
