/*
 * Code-behind for a chart of curve points. Once the diagram loads, it hides the axis scroll bars
 * and stops the Y axis from always showing zero. A mouse click is mapped to the nearest plotted
 * point, and that point, or null, is passed to a bindable command. The chart can be exported as an
 * image, either to the clipboard when the view model asks or as a System.Drawing image for
 * callers.
 */
using Obnodex.Core.DataClasses;
using Obnodex.Curve.ViewModels;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DevExpress.Xpf.Charts;
using Image = System.Drawing.Image;

namespace Obnodex.Curve.Views
{
	/// <summary>
	/// Interaction logic for CurveView.xaml
	/// </summary>
	public partial class CurveView : UserControl
	{
		/// <summary>
		/// Registered as a dependency property so the command can be bound from XAML. It has no
		/// default, so until it is set, clicks are only traced.
		/// </summary>
		public static DependencyProperty CurvePointClickedCommandProperty =
			DependencyProperty.Register("CurvePointClickedCommand",
				typeof(ICommand), typeof(CurveView), new PropertyMetadata());

		public CurveView()
		{
			InitializeComponent();
		}

		public ICommand CurvePointClickedCommand
		{
			get { return (ICommand) GetValue(CurvePointClickedCommandProperty); }
			set { SetValue(CurvePointClickedCommandProperty, value); }
		}


		private void _diagram_Loaded(object sender, RoutedEventArgs e)
		{
			//turns off scroll bar
			_diagram.ActualDefaultPane.AxisXScrollBarOptions = new ScrollBarOptions()
				{
					Visible = false,
				};

			//turns off scroll bar
			_diagram.ActualDefaultPane.AxisYScrollBarOptions = new ScrollBarOptions()
				{
					Visible = false,
				};

			// Turning off the always-shown zero level lets the Y range fit the data instead of
			// stretching down to zero.
			AxisY2D.SetAlwaysShowZeroLevel(_diagram.AxisY.WholeRange, false);
		}

		/// <summary>
		/// The main series is searched first. The other two series are searched only if nothing was
		/// hit yet and that series is visible, so the first series with a hit wins even if a later
		/// one holds a closer point. A null main point list ends the handler without running the
		/// command.
		/// </summary>
		private void _chart_MouseUp(object sender, MouseButtonEventArgs e)
		{
			Trace.WriteLine("Mouse Up  at " + e.GetPosition(_diagram));
			//this is the location (in display coordinates) of the click.
			Point clickLocation = e.GetPosition(_chart);


			if (_pointSeries.Points == null)
			{
				return;
			}

			//look for a point within a certain predefined distance
			var clickedPoint = GetClosestPoint(_pointSeries.Points, clickLocation);
			if (clickedPoint == null && _uPointSeries.Visible)
			{
				clickedPoint = GetClosestPoint(_uPointSeries.Points, clickLocation);
			}

			if (clickedPoint == null && _controlPointSeries.Visible)
			{
				clickedPoint = GetClosestPoint(_controlPointSeries.Points, clickLocation);
			}

			if (clickedPoint != null)
			{
				Trace.WriteLine("Point is " + clickedPoint.ExpectedConcentration + ", " + clickedPoint.NetMfi);
				if (CurvePointClickedCommand != null)
				{
					CurvePointClickedCommand.Execute(clickedPoint);
				}


			}
			else
			{
				Trace.WriteLine("No point clicked");
				if (CurvePointClickedCommand != null)
				{
					CurvePointClickedCommand.Execute(null);
				}

			}

		}


		/// <summary>
		/// Converts each point to display coordinates and keeps the nearest one within
		/// maxDistancePixels. For a click at (100,100), a point at (103,104) gives dx=3, dy=4 and
		/// distance 5, which is within the default 8; a point at (110,100) lies 10 away and is
		/// ignored. On equal distances the earlier point is kept, since only a strictly smaller
		/// distance replaces it. The point's Tag must hold an AnalytePoint.
		/// </summary>
		private AnalytePoint GetClosestPoint(SeriesPointCollection points, Point pixelLocation, double maxDistancePixels = 8)
		{
			if (points == null)
			{
				return null;
			}

			//see if there is a point within a reasonable radius.  Compute distance (pythagorus) between cursor and every point on screen until
			//minimum distance is found
			AnalytePoint bestPoint = null;
			double? bestDistance = double.NaN;
			foreach (var pt in points)
			{
				//convert point to display coordinates										
				var ptDisplay = this._diagram.DiagramToPoint(pt.NumericalArgument, pt.Value);
				var dx = ptDisplay.Point.X - pixelLocation.X;
				var dy = ptDisplay.Point.Y - pixelLocation.Y;
				var dist = Math.Sqrt(Math.Pow(dx, 2) + Math.Pow(dy, 2));
				if (dist <= maxDistancePixels) //must be within target
				{
					if (bestPoint == null)
					{
						bestPoint = (AnalytePoint)pt.Tag;
						bestDistance = dist;
					}
					else
					{
						if (dist < bestDistance)
						{
							bestDistance = dist;
							bestPoint = (AnalytePoint)pt.Tag;
						}

					}


				}
			}

			return bestPoint;
		}

		/// <summary>
		/// Moves the clipboard-image subscription from the old view model to the new one; the casts
		/// expect a CurveViewModel or null.
		/// </summary>
		private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			//unsub from old vm
			if (e.OldValue != null)
			{
				((CurveViewModel)e.OldValue).CopyChartImageToClipboardRequested -=
					CurveView_CopyChartImageToClipboardRequested;
			}

			//sub to new vm
			if (e.NewValue != null)
			{
				((CurveViewModel)e.NewValue).CopyChartImageToClipboardRequested +=
					CurveView_CopyChartImageToClipboardRequested;
			}
		}

		private void CurveView_CopyChartImageToClipboardRequested()
		{

			using (MemoryStream ms = new MemoryStream())
			{
				this._chart.ExportToImage(ms);
				// Rewinds the stream so the decoder reads the exported image from its start.
				ms.Position = 0;
				var imgsrc = new BitmapImage();
				imgsrc.BeginInit();
				// OnLoad makes EndInit read the whole stream, so the bitmap stays usable after the
				// using block disposes the stream.
				imgsrc.CacheOption = BitmapCacheOption.OnLoad;
				imgsrc.StreamSource = ms;
				imgsrc.EndInit();

				Clipboard.SetImage(imgsrc);
			}
		}

		public Image CopyChartImageToImage()
		{
			// Reapplies the scroll-bar and zero-level settings, so the export has them whether or
			// not the Loaded handler has run.
			_diagram.ActualDefaultPane.AxisXScrollBarOptions = new ScrollBarOptions()
				{
					Visible = false,
				};

			//turns off scroll bar
			_diagram.ActualDefaultPane.AxisYScrollBarOptions = new ScrollBarOptions()
				{
					Visible = false,
				};

			AxisY2D.SetAlwaysShowZeroLevel(_diagram.AxisY.WholeRange, false);
			using (MemoryStream ms = new MemoryStream())
			{
				this._chart.ExportToImage(ms);

				ms.Position = 0;
				using (Image img = Image.FromStream(ms))
				{
					// Image.FromStream needs its stream to stay open for the image's lifetime, and
					// both ms and img are disposed on return. Copying into a new Bitmap gives the
					// caller an image that does not depend on that stream.
					return new System.Drawing.Bitmap(img);
				}

			}
		}
	}
}
