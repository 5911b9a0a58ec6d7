// Stand-in for the DevExpress WPF chart (DevExpress.Xpf.Charts.v21.2), which no package registry here serves; the
// program's start loads this assembly by name. It is plain and draws nothing of its own: the chart keeps its
// diagram, the diagram its series and axes, each series its points; DiagramToPoint maps a data point onto the
// diagram's area (logarithmic where the axis is), and ExportToImage writes a PNG of the chart as WPF renders it.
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

		public void ExportToImage(Stream stream)
		{
			var bitmap = new RenderTargetBitmap((int)Math.Max(1, ActualWidth), (int)Math.Max(1, ActualHeight), 96, 96, PixelFormats.Pbgra32);
			bitmap.Render(this);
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

	public abstract class Series : FrameworkElement
	{
		public static readonly DependencyProperty PointsProperty =
			DependencyProperty.Register("Points", typeof(SeriesPointCollection), typeof(Series));

		public static readonly DependencyProperty VisibleProperty =
			DependencyProperty.Register("Visible", typeof(bool), typeof(Series), new PropertyMetadata(true));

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
	}

	public class LineSeries2D : Series
	{
	}

	public class PointSeries2D : Series
	{
	}

	[ContentProperty("Series")]
	public class XYDiagram2D : ItemsControl
	{
		public static readonly DependencyProperty AxisXProperty =
			DependencyProperty.Register("AxisX", typeof(AxisX2D), typeof(XYDiagram2D), new PropertyMetadata(null));

		public static readonly DependencyProperty AxisYProperty =
			DependencyProperty.Register("AxisY", typeof(AxisY2D), typeof(XYDiagram2D), new PropertyMetadata(null));

		public XYDiagram2D()
		{
			AxisX = new AxisX2D();
			AxisY = new AxisY2D();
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
