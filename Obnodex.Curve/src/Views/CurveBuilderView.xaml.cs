/*
 * Code-behind for the curve builder control; it only loads its XAML layout and adds no further
 * behavior.
 */
using System.Windows;
using System.Windows.Controls;
using Obnodex.Curve.ViewModels;
using Obnodex.Core.DataClasses;

namespace Obnodex.Curve.Views
{
	/// <summary>
	/// Interaction logic for CurveBuilderView.xaml
	/// </summary>
	public partial class CurveBuilderView : UserControl
	{
		public CurveBuilderView()
		{
			InitializeComponent();
		}
	}
}
