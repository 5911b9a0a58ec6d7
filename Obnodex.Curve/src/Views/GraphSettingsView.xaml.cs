/*
 * Code-behind for the graph settings control; it only loads its XAML layout and adds no further
 * behavior.
 */
using Obnodex.Core.DataClasses;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Obnodex.Curve.Views
{
	/// <summary>
	/// Interaction logic for GraphSettingsView.xaml
	/// </summary>
	public partial class GraphSettingsView : UserControl
	{
		public GraphSettingsView()
		{
			InitializeComponent();
		}
	}
}
