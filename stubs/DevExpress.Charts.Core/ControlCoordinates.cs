// Stand-in for part of the DevExpress chart core library (DevExpress.Charts.v21.2.Core), which no package
// registry here serves; the program's start loads this assembly by name. It holds the screen coordinates that a
// diagram gives back for a data point.
using System.Windows;

namespace DevExpress.Xpf.Charts
{
	public class ControlCoordinates
	{
		public ControlCoordinates(Point point)
		{
			Point = point;
		}

		public Point Point { get; }
	}
}
