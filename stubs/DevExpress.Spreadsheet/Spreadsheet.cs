// Stand-in for the DevExpress spreadsheet library (DevExpress.Spreadsheet, DevExpress.Office), which no package
// registry here serves. It holds only the members the report (006) calls and hands the work to ClosedXML: a
// Workbook is an XLWorkbook, cells and ranges are ClosedXML ranges, sizes are in points as Workbook.Unit says.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using ClosedXML.Excel;
using ClosedXML.Excel.Drawings;

namespace DevExpress.Office
{
	public enum DocumentUnit
	{
		Point,
	}
}

namespace DevExpress.Spreadsheet
{
	using DevExpress.Office;

	public enum DocumentFormat
	{
		OpenXml,
	}

	public enum BorderLineStyle
	{
		Thin,
		Thick,
	}

	public enum SpreadsheetHorizontalAlignment
	{
		Left,
		Center,
		Right,
	}

	public enum SpreadsheetVerticalAlignment
	{
		Top,
		Center,
		Distributed,
	}

	public enum Placement
	{
		MoveAndSize,
		FreeFloating,
	}

	/// <summary>A new workbook holds one worksheet, "Sheet1".</summary>
	public class Workbook : IDisposable
	{
		private readonly XLWorkbook _workbook = new XLWorkbook();

		public Workbook()
		{
			_workbook.AddWorksheet("Sheet1");
			Worksheets = new WorksheetCollection(_workbook);
		}

		public DocumentUnit Unit { get; set; } = DocumentUnit.Point;

		public WorksheetCollection Worksheets { get; }

		public void BeginUpdate()
		{
		}

		public void EndUpdate()
		{
		}

		public void Calculate()
		{
			_workbook.RecalculateAllFormulas();
		}

		public void SaveDocument(string path, DocumentFormat format)
		{
			_workbook.SaveAs(path);
		}

		public void Dispose()
		{
			_workbook.Dispose();
		}
	}

	public class WorksheetCollection
	{
		private readonly XLWorkbook _workbook;

		internal WorksheetCollection(XLWorkbook workbook)
		{
			_workbook = workbook;
		}

		public Worksheet this[int index] => new Worksheet(_workbook.Worksheet(index + 1));

		public Worksheet Add(string name)
		{
			return new Worksheet(_workbook.AddWorksheet(name));
		}

		/// <summary>The sheet shown when the file is opened.</summary>
		public Worksheet ActiveWorksheet
		{
			set
			{
				foreach (IXLWorksheet sheet in _workbook.Worksheets)
				{
					sheet.TabActive = sheet.Name == value.Name;
					sheet.TabSelected = sheet.TabActive;
				}
			}
		}
	}

	public class Worksheet
	{
		internal Worksheet(IXLWorksheet sheet)
		{
			Sheet = sheet;
		}

		internal IXLWorksheet Sheet { get; }

		public string Name
		{
			get { return Sheet.Name; }
			set { Sheet.Name = value; }
		}

		/// <summary>Cells by reference, such as "A1".</summary>
		public CellCollection Cells => new CellCollection(this);

		public RangeProvider Range => new RangeProvider(this);

		public ColumnCollection Columns => new ColumnCollection(this);

		public RowCollection Rows => new RowCollection(this);

		public PictureCollection Pictures => new PictureCollection(this);

		/// <summary>From A1 to the last cell used.</summary>
		public CellRange GetDataRange()
		{
			IXLCell last = Sheet.LastCellUsed();
			return Range.FromLTRB(0, 0, last == null ? 0 : last.Address.ColumnNumber - 1, last == null ? 0 : last.Address.RowNumber - 1);
		}

		internal Cell Cell(int rowIndex, int columnIndex)
		{
			return new Cell(this, Sheet.Cell(rowIndex + 1, columnIndex + 1));
		}
	}

	public class CellCollection
	{
		private readonly Worksheet _worksheet;

		internal CellCollection(Worksheet worksheet)
		{
			_worksheet = worksheet;
		}

		public Cell this[string reference] => new Cell(_worksheet, _worksheet.Sheet.Cell(reference));
	}

	public class RangeProvider
	{
		private readonly Worksheet _worksheet;

		internal RangeProvider(Worksheet worksheet)
		{
			_worksheet = worksheet;
		}

		/// <summary>Zero-based left column, top row, right column and bottom row.</summary>
		public CellRange FromLTRB(int left, int top, int right, int bottom)
		{
			return new CellRange(_worksheet, _worksheet.Sheet.Range(top + 1, left + 1, bottom + 1, right + 1));
		}
	}

	public class ColumnCollection
	{
		private readonly Worksheet _worksheet;

		internal ColumnCollection(Worksheet worksheet)
		{
			_worksheet = worksheet;
		}

		public Column this[int index] => new Column(_worksheet, index);
	}

	public class Column
	{
		private readonly Worksheet _worksheet;
		private readonly int _index;

		internal Column(Worksheet worksheet, int index)
		{
			_worksheet = worksheet;
			_index = index;
		}

		public Cell this[int rowIndex] => _worksheet.Cell(rowIndex, _index);

		public void AutoFitColumns()
		{
			_worksheet.Sheet.Column(_index + 1).AdjustToContents();
		}
	}

	public class RowCollection
	{
		private readonly Worksheet _worksheet;

		internal RowCollection(Worksheet worksheet)
		{
			_worksheet = worksheet;
		}

		public Row this[int index] => new Row(_worksheet, index);
	}

	public class Row
	{
		private readonly Worksheet _worksheet;
		private readonly int _index;

		internal Row(Worksheet worksheet, int index)
		{
			_worksheet = worksheet;
			_index = index;
		}

		public Cell this[int columnIndex] => _worksheet.Cell(_index, columnIndex);

		/// <summary>In points.</summary>
		public double RowHeight
		{
			get { return _worksheet.Sheet.Row(_index + 1).Height; }
			set { _worksheet.Sheet.Row(_index + 1).Height = value; }
		}

		public void AutoFit()
		{
			_worksheet.Sheet.Row(_index + 1).AdjustToContents();
		}
	}

	public class CellRange
	{
		/// <summary>Points in one character of column width (7 pixels at 96 dpi).</summary>
		private const double PointsPerCharacter = 5.25;

		internal CellRange(Worksheet worksheet, IXLRange range)
		{
			Worksheet = worksheet;
			XLRange = range;
		}

		internal Worksheet Worksheet { get; }

		internal IXLRange XLRange { get; }

		/// <summary>Every cell of the range takes the value: text, a number, a date, true or false, or empty for null.</summary>
		public object Value
		{
			set { XLRange.Value = XLCellValue.FromObject(value); }
		}

		public string NumberFormat
		{
			set { XLRange.Style.NumberFormat.Format = value; }
		}

		public SpreadsheetFont Font => new SpreadsheetFont(XLRange.Style.Font);

		public Color FillColor
		{
			set { XLRange.Style.Fill.BackgroundColor = XLColor.FromColor(value); }
		}

		public Alignment Alignment => new Alignment(XLRange.Style.Alignment);

		public Borders Borders => new Borders(XLRange.Style.Border);

		/// <summary>In points, for every row of the range.</summary>
		public double RowHeight
		{
			set
			{
				foreach (IXLRangeRow row in XLRange.Rows())
				{
					row.WorksheetRow().Height = value;
				}
			}
		}

		/// <summary>In points, for every column of the range.</summary>
		public double ColumnWidth
		{
			set
			{
				foreach (IXLRangeColumn column in XLRange.Columns())
				{
					column.WorksheetColumn().Width = value / PointsPerCharacter;
				}
			}
		}

		public void Merge()
		{
			XLRange.Merge();
		}

		/// <summary>Fits the range's columns to the contents of the range's rows.</summary>
		public void AutoFitColumns()
		{
			int firstRow = XLRange.RangeAddress.FirstAddress.RowNumber;
			int lastRow = XLRange.RangeAddress.LastAddress.RowNumber;
			foreach (IXLRangeColumn column in XLRange.Columns())
			{
				column.WorksheetColumn().AdjustToContents(firstRow, lastRow);
			}
		}
	}

	public class Cell : CellRange
	{
		internal Cell(Worksheet worksheet, IXLCell cell)
			: base(worksheet, cell.AsRange())
		{
		}

		/// <summary>The cell's text as one run in the cell's font; runs added to it follow.</summary>
		public RichTextString GetRichText()
		{
			var richText = new RichTextString();
			richText.AddTextRun(XLRange.FirstCell().GetString(), new RichTextRunFont(Font.Name, Font.Size) { Bold = Font.Bold, Italic = Font.Italic });
			return richText;
		}

		public void SetRichText(RichTextString richText)
		{
			IXLCell cell = XLRange.FirstCell();
			cell.Value = Blank.Value;
			IXLRichText text = cell.CreateRichText();
			foreach (var run in richText.Runs)
			{
				text.AddText(run.Item1).SetFontName(run.Item2.Name).SetFontSize(run.Item2.Size).SetBold(run.Item2.Bold).SetItalic(run.Item2.Italic);
			}
		}
	}

	public class RichTextString
	{
		internal List<Tuple<string, RichTextRunFont>> Runs { get; } = new List<Tuple<string, RichTextRunFont>>();

		public void AddTextRun(string text, RichTextRunFont font)
		{
			Runs.Add(Tuple.Create(text, font));
		}
	}

	public class RichTextRunFont
	{
		public RichTextRunFont(string name, double size)
		{
			Name = name;
			Size = size;
		}

		public string Name { get; }

		public double Size { get; }

		public bool Bold { get; set; }

		public bool Italic { get; set; }
	}

	public class SpreadsheetFont
	{
		private readonly IXLFont _font;

		internal SpreadsheetFont(IXLFont font)
		{
			_font = font;
		}

		public bool Bold
		{
			get { return _font.Bold; }
			set { _font.Bold = value; }
		}

		public bool Italic
		{
			get { return _font.Italic; }
			set { _font.Italic = value; }
		}

		public Color Color
		{
			set { _font.FontColor = XLColor.FromColor(value); }
		}

		public double Size
		{
			get { return _font.FontSize; }
			set { _font.FontSize = value; }
		}

		public string Name
		{
			get { return _font.FontName; }
		}
	}

	public class Alignment
	{
		private readonly IXLAlignment _alignment;

		internal Alignment(IXLAlignment alignment)
		{
			_alignment = alignment;
		}

		public int Indent
		{
			set { _alignment.Indent = value; }
		}

		public SpreadsheetHorizontalAlignment Horizontal
		{
			set { _alignment.Horizontal = (XLAlignmentHorizontalValues)Enum.Parse(typeof(XLAlignmentHorizontalValues), value.ToString()); }
		}

		public SpreadsheetVerticalAlignment Vertical
		{
			set { _alignment.Vertical = (XLAlignmentVerticalValues)Enum.Parse(typeof(XLAlignmentVerticalValues), value.ToString()); }
		}
	}

	public class Borders
	{
		private readonly IXLBorder _border;

		internal Borders(IXLBorder border)
		{
			_border = border;
		}

		public Border TopBorder => new Border(_border);

		/// <summary>Outside and inside borders of the range in one colour and line style.</summary>
		public void SetAllBorders(Color color, BorderLineStyle style)
		{
			var lineStyle = (XLBorderStyleValues)Enum.Parse(typeof(XLBorderStyleValues), style.ToString());
			_border.OutsideBorder = lineStyle;
			_border.InsideBorder = lineStyle;
			_border.OutsideBorderColor = XLColor.FromColor(color);
			_border.InsideBorderColor = XLColor.FromColor(color);
		}
	}

	public class Border
	{
		private readonly IXLBorder _border;

		internal Border(IXLBorder border)
		{
			_border = border;
		}

		/// <summary>A border with no line yet becomes a thin line of the colour.</summary>
		public Color Color
		{
			set
			{
				if (_border.TopBorder == XLBorderStyleValues.None)
				{
					_border.TopBorder = XLBorderStyleValues.Thin;
				}

				_border.TopBorderColor = XLColor.FromColor(value);
			}
		}
	}

	/// <summary>An image kept as PNG bytes.</summary>
	public class SpreadsheetImageSource
	{
		private SpreadsheetImageSource(byte[] png)
		{
			Png = png;
		}

		internal byte[] Png { get; }

		public static SpreadsheetImageSource FromImage(Image image)
		{
			// The chart's image comes from a stream already closed (CurveView.CopyChartImageToImage), which GDI+ would
			// read again to save it as it was loaded: a copy of its pixels is saved instead.
			using (var stream = new MemoryStream())
			using (var copy = new Bitmap(image))
			{
				copy.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
				return new SpreadsheetImageSource(stream.ToArray());
			}
		}
	}

	public class PictureCollection
	{
		private readonly Worksheet _worksheet;

		internal PictureCollection(Worksheet worksheet)
		{
			_worksheet = worksheet;
		}

		/// <summary>Places the image with its top left corner on the cell.</summary>
		public Picture AddPicture(SpreadsheetImageSource source, Cell topLeft)
		{
			IXLCell cell = topLeft.XLRange.FirstCell();
			return new Picture(_worksheet.Sheet.AddPicture(new MemoryStream(source.Png)).MoveTo(cell), cell);
		}
	}

	public class Picture
	{
		private const double PixelsPerPoint = 96.0 / 72.0;
		private const double PixelsPerCharacter = 7;
		/// <summary>Characters ClosedXML adds to a column's width when it saves it (the cell padding).</summary>
		private const double ColumnWidthPadding = 0.710625;
		private readonly IXLPicture _picture;
		private readonly IXLCell _topLeft;

		internal Picture(IXLPicture picture, IXLCell topLeft)
		{
			_picture = picture;
			_topLeft = topLeft;
		}

		/// <summary>In points.</summary>
		public double Width
		{
			get { return _picture.Width / PixelsPerPoint; }
			set { _picture.Width = (int)Math.Round(value * PixelsPerPoint); }
		}

		/// <summary>In points.</summary>
		public double Height
		{
			get { return _picture.Height / PixelsPerPoint; }
			set { _picture.Height = (int)Math.Round(value * PixelsPerPoint); }
		}

		/// <summary>
		/// Either way the picture keeps its size and its top left corner on the cell it was added at: FreeFloating
		/// places it there on the sheet, MoveAndSize anchors it from that cell to the cell its bottom right corner is in.
		/// </summary>
		public Placement Placement
		{
			set
			{
				int left = Edge(true, _topLeft.Address.ColumnNumber);
				int top = Edge(false, _topLeft.Address.RowNumber);
				if (value == Placement.FreeFloating)
				{
					_picture.MoveTo(left, top);
					return;
				}

				int column = _topLeft.Address.ColumnNumber;
				int row = _topLeft.Address.RowNumber;
				while (Edge(true, column + 1) <= left + _picture.Width)
				{
					column++;
				}

				while (Edge(false, row + 1) <= top + _picture.Height)
				{
					row++;
				}

				_picture.MoveTo(_topLeft, 0, 0, _topLeft.Worksheet.Cell(row, column), left + _picture.Width - Edge(true, column), top + _picture.Height - Edge(false, row));
			}
		}

		/// <summary>Pixels from the sheet's left edge to the column's (or top edge to the row's) start.</summary>
		private int Edge(bool columns, int number)
		{
			double pixels = 0;
			for (int i = 1; i < number; i++)
			{
				pixels += columns ? (_topLeft.Worksheet.Column(i).Width + ColumnWidthPadding) * PixelsPerCharacter : _topLeft.Worksheet.Row(i).Height * PixelsPerPoint;
			}

			return (int)Math.Round(pixels);
		}
	}
}
