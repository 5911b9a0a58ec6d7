/*
 * Names the graph display toggles recorded in settings history, numbered from one.
 */
using System.Windows;

namespace Obnodex.Curve.ViewModels
{
	public enum GraphSettingsHistoryAction { ShowUnknownEnum = 1, ShowObservedControlsEnum, ShowExpectedControlsEnum, ShowStandardsEnum, ShowLogarithmicXAxisEnum, ShowLogarithmicYAxisEnum };
}
