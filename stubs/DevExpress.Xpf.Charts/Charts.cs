// Stand-in for the DevExpress WPF chart (DevExpress.Xpf.Charts.v21.2), which no package registry here serves; the
// program's start loads this assembly by name. It is plain: the chart keeps its diagram, the diagram its series and
// axes, each series its points; DiagramToPoint maps a data point onto the diagram's area (logarithmic where the axis
// is), and the diagram draws each visible series there in its own colour, a line series as a line through its points,
// a point series as small markers (no legend, labels or ticks). Its transparent background takes the chart's clicks,
// and ExportToImage lays the chart out and writes a PNG of it.
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;

[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/charts", "DevExpress.Xpf.Charts")]

namespace DevExpress.Xpf.Charts
{
	[ContentProperty("Diagram")]
	public class ChartControl : ContentControl
	{
		public XYDiagram2D Diagram
		{
			get { return (XYDiagram2D)Content; }
			set { Content = value; }
		}

		/// <summary>
		/// Lays the chart out first, so data set since the last layout pass is drawn; the chart is painted through a
		/// brush so that its place in its parent does not shift the picture.
		/// </summary>
		public void ExportToImage(Stream stream)
		{
			UpdateLayout();
			var bitmap = new RenderTargetBitmap((int)Math.Max(1, ActualWidth), (int)Math.Max(1, ActualHeight), 96, 96, PixelFormats.Pbgra32);
			var visual = new DrawingVisual();
			using (DrawingContext context = visual.RenderOpen())
			{
				var area = new Rect(0, 0, ActualWidth, ActualHeight);
				context.DrawRectangle(new VisualBrush(this) { Viewbox = area, ViewboxUnits = BrushMappingMode.Absolute }, null, area);
			}

			bitmap.Render(visual);
			var encoder = new PngBitmapEncoder();
			encoder.Frames.Add(BitmapFrame.Create(bitmap));
			encoder.Save(stream);
			stream.Position = 0;
		}
	}

	public class ScrollBarOptions
	{
		public bool Visible { get; set; } = true;
	}

	public class Pane
	{
		public ScrollBarOptions AxisXScrollBarOptions { get; set; }

		public ScrollBarOptions AxisYScrollBarOptions { get; set; }
	}

	public class Range : Freezable
	{
		protected override Freezable CreateInstanceCore()
		{
			return new Range();
		}
	}

	public class Axis2D : Freezable
	{
		public static readonly DependencyProperty LogarithmicProperty =
			DependencyProperty.Register("Logarithmic", typeof(bool), typeof(Axis2D));

		public bool Logarithmic
		{
			get { return (bool)GetValue(LogarithmicProperty); }
			set { SetValue(LogarithmicProperty, value); }
		}

		public Range WholeRange { get; set; } = new Range();

		protected override Freezable CreateInstanceCore()
		{
			return (Freezable)Activator.CreateInstance(GetType());
		}
	}

	public class AxisX2D : Axis2D
	{
	}

	public class AxisY2D : Axis2D
	{
		public static readonly DependencyProperty AlwaysShowZeroLevelProperty =
			DependencyProperty.RegisterAttached("AlwaysShowZeroLevel", typeof(bool), typeof(AxisY2D), new PropertyMetadata(true));

		public static void SetAlwaysShowZeroLevel(Range range, bool value)
		{
			range.SetValue(AlwaysShowZeroLevelProperty, value);
		}
	}

	public class SeriesPoint
	{
		public SeriesPoint(double argument, double value)
		{
			NumericalArgument = argument;
			Value = value;
		}

		public double NumericalArgument { get; }

		public double Value { get; }

		public object Tag { get; set; }
	}

	public class SeriesPointCollection : Collection<SeriesPoint>
	{
	}

	/// <summary>A change of points or visibility redraws the diagram that holds the series.</summary>
	public abstract class Series : FrameworkElement
	{
		public static readonly DependencyProperty PointsProperty =
			DependencyProperty.Register("Points", typeof(SeriesPointCollection), typeof(Series), new PropertyMetadata(null, Redraw));

		public static readonly DependencyProperty VisibleProperty =
			DependencyProperty.Register("Visible", typeof(bool), typeof(Series), new PropertyMetadata(true, Redraw));

		public SeriesPointCollection Points
		{
			get { return (SeriesPointCollection)GetValue(PointsProperty); }
			set { SetValue(PointsProperty, value); }
		}

		public bool Visible
		{
			get { return (bool)GetValue(VisibleProperty); }
			set { SetValue(VisibleProperty, value); }
		}

		private static void Redraw(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			(((Series)d).Parent as UIElement)?.InvalidateVisual();
		}
	}

	public class LineSeries2D : Series
	{
	}

	public class PointSeries2D : Series
	{
	}

	/// <summary>
	/// Draws its series (an axis change, such as Logarithmic, redraws them) over a transparent background that takes
	/// the clicks on the chart.
	/// </summary>
	[ContentProperty("Series")]
	public class XYDiagram2D : ItemsControl
	{
		public static readonly DependencyProperty AxisXProperty =
			DependencyProperty.Register("AxisX", typeof(AxisX2D), typeof(XYDiagram2D), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

		public static readonly DependencyProperty AxisYProperty =
			DependencyProperty.Register("AxisY", typeof(AxisY2D), typeof(XYDiagram2D), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

		private static readonly Brush[] SeriesBrushes = { Brushes.RoyalBlue, Brushes.DarkOrange, Brushes.SeaGreen, Brushes.Firebrick, Brushes.MediumPurple, Brushes.Teal, Brushes.Goldenrod };

		public XYDiagram2D()
		{
			AxisX = new AxisX2D();
			AxisY = new AxisY2D();
			Background = Brushes.Transparent;
		}

		public ItemCollection Series => Items;

		public Pane ActualDefaultPane { get; } = new Pane();

		public AxisX2D AxisX
		{
			get { return (AxisX2D)GetValue(AxisXProperty); }
			set { SetValue(AxisXProperty, value); }
		}

		public AxisY2D AxisY
		{
			get { return (AxisY2D)GetValue(AxisYProperty); }
			set { SetValue(AxisYProperty, value); }
		}

		/// <summary>
		/// Maps a data point onto the diagram's area, spanning the visible series' points (x to the right, y up).
		/// </summary>
		public ControlCoordinates DiagramToPoint(double argument, double value)
		{
			var points = Series.OfType<Series>().Where(s => s.Visible && s.Points != null).SelectMany(s => s.Points).ToList();
			double x = Scale(argument, points.Select(p => p.NumericalArgument), AxisX.Logarithmic);
			double y = Scale(value, points.Select(p => p.Value), AxisY.Logarithmic);
			return new ControlCoordinates(new Point(x * ActualWidth, (1 - y) * ActualHeight));
		}

		protected override void OnRender(DrawingContext drawingContext)
		{
			base.OnRender(drawingContext);
			var series = Series.OfType<Series>().ToList();
			for (int i = 0; i < series.Count; i++)
			{
				if (!series[i].Visible || series[i].Points == null)
				{
					continue;
				}

				Brush brush = SeriesBrushes[i % SeriesBrushes.Length];
				var points = series[i].Points.Select(p => DiagramToPoint(p.NumericalArgument, p.Value).Point).ToList();
				var pen = new Pen(brush, 1.5);
				for (int j = 0; j < points.Count; j++)
				{
					if (!(series[i] is LineSeries2D))
					{
						drawingContext.DrawEllipse(brush, null, points[j], 3, 3);
					}
					else if (j > 0)
					{
						drawingContext.DrawLine(pen, points[j - 1], points[j]);
					}
				}
			}
		}

		private static double Scale(double v, System.Collections.Generic.IEnumerable<double> values, bool logarithmic)
		{
			Func<double, double> f = d => logarithmic ? Math.Log10(Math.Max(d, double.Epsilon)) : d;
			var scaled = values.Select(f).ToList();
			if (scaled.Count == 0 || scaled.Max() == scaled.Min())
			{
				return 0.5;
			}

			return (f(v) - scaled.Min()) / (scaled.Max() - scaled.Min());
		}
	}
}
