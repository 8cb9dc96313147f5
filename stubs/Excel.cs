// Stand-in for Excel's COM interop: there is no Excel or COM here, so the members
// that export_flow and export_tj call do their work on ClosedXML instead.
using System;
using System.Collections.Generic;
using System.Linq;
using ClosedXML.Excel;

namespace Microsoft.Office.Interop.Excel
{
	public enum XlSearchDirection { xlNext }
	public enum XlInsertShiftDirection { xlShiftDown }
	public enum XlSaveAsAccessMode { xlNoChange }

	// A class can't hold a member of its own name: Application.Application lives here.
	public class app_base
	{
		public Application Application
		{
			get { return (Application)this; }
		}
	}

	public class Application : app_base
	{
		public bool Visible;
		public Workbooks Workbooks;
		public Window ActiveWindow;
		internal Workbook active;

		public Application()
		{
			Workbooks = new Workbooks(this);
			ActiveWindow = new Window(this);
		}

		// no window here
		public int Hwnd
		{
			get { return 0; }
		}

		public void Quit()
		{
		}
	}

	public class Workbooks
	{
		private Application app;

		internal Workbooks(Application app)
		{
			this.app = app;
		}

		public Workbook Open(string file_name)
		{
			app.active = new Workbook(new XLWorkbook(file_name));
			return app.active;
		}
	}

	public class Window
	{
		private Application app;
		public int SplitColumn;
		public int SplitRow;

		internal Window(Application app)
		{
			this.app = app;
		}

		// true freezes the active sheet at SplitRow, SplitColumn
		public bool FreezePanes
		{
			set
			{
				if (value)
					app.active.ActiveSheet.ws.SheetView.Freeze(SplitRow, SplitColumn);
			}
		}
	}

	public class Workbook
	{
		private XLWorkbook book;
		public Dictionary<string, Worksheet> Worksheets = new Dictionary<string, Worksheet>(StringComparer.OrdinalIgnoreCase);
		public Worksheet ActiveSheet;

		internal Workbook(XLWorkbook book)
		{
			this.book = book;
			foreach (IXLWorksheet s in book.Worksheets)
				Worksheets[s.Name] = new Worksheet(s);
			IXLWorksheet active = book.Worksheets.FirstOrDefault(s => s.TabActive) ?? book.Worksheet(1);
			ActiveSheet = Worksheets[active.Name];
		}

		public void SaveAs(object file_name, XlSaveAsAccessMode AccessMode)
		{
			book.SaveAs((string)file_name);
		}

		// the 12-argument form: only the file name counts here
		public void SaveAs(object file_name, params object[] options)
		{
			book.SaveAs((string)file_name);
		}

		// the opened file stays as it was
		public void Close(params object[] options)
		{
			book.Dispose();
		}
	}

	public class Worksheet
	{
		internal IXLWorksheet ws;
		public range_index Range;

		internal Worksheet(IXLWorksheet ws)
		{
			this.ws = ws;
			Range = new range_index(this);
		}

		// the whole sheet
		public Range Cells
		{
			get { return new Range(this, 1, 1, XLHelper.MaxRowNumber, XLHelper.MaxColumnNumber); }
		}

		public void Protect(string password, params object[] options)
		{
			ws.Protect(password);
		}
	}

	/// <summary>
	/// Worksheet.Range[a, b]: the block between two cells, or whole rows such as "5:5".
	/// </summary>
	public class range_index
	{
		private Worksheet sheet;

		internal range_index(Worksheet sheet)
		{
			this.sheet = sheet;
		}

		public Range this[object cell1, object cell2]
		{
			get
			{
				Range a = cell1 as Range;
				if (a == null)
				{
					string[] rows = ((string)cell1).Split(':');
					return new Range(sheet, int.Parse(rows[0]), 1, int.Parse(rows[1]), XLHelper.MaxColumnNumber);
				}
				Range b = cell2 as Range ?? a;
				return new Range(sheet, a.row1, a.col1, b.row2, b.col2);
			}
		}
	}

	public class Range
	{
		private static Range copied;   // 剪贴板
		private Worksheet sheet;
		internal int row1, col1, row2, col2;

		internal Range(Worksheet sheet, int row1, int col1, int row2, int col2)
		{
			this.sheet = sheet;
			this.row1 = row1;
			this.col1 = col1;
			this.row2 = row2;
			this.col2 = col2;
		}

		public Range this[int row, int col]
		{
			get { return new Range(sheet, row1 + row - 1, col1 + col - 1, row1 + row - 1, col1 + col - 1); }
		}

		public int Row
		{
			get { return row1; }
		}

		// a 2-D array is written from the top-left cell, one value into that cell
		public object Value2
		{
			set
			{
				Array a = value as Array ?? new object[,] { { value } };
				for (int i = 0; i < a.GetLength(0); i++)
					for (int j = 0; j < a.GetLength(1); j++)
						sheet.ws.Cell(row1 + i, col1 + j).Value = XLCellValue.FromObject(a.GetValue(i, j));
			}
		}

		// the first cell, row by row, whose text contains what
		public Range Find(object what, params object[] options)
		{
			IXLCell c = sheet.ws.Range(row1, col1, row2, col2).CellsUsed()
				.OrderBy(x => x.Address.RowNumber).ThenBy(x => x.Address.ColumnNumber)
				.FirstOrDefault(x => x.GetString().Contains((string)what));
			if (c == null)
				return null;
			return new Range(sheet, c.Address.RowNumber, c.Address.ColumnNumber, c.Address.RowNumber, c.Address.ColumnNumber);
		}

		// nothing is shown here, so selecting changes nothing
		public void Select()
		{
		}

		public void Copy()
		{
			copied = this;
		}

		// inserts as many whole rows above, filled with the copied rows
		public void Insert(XlInsertShiftDirection shift)
		{
			int n = row2 - row1 + 1;
			sheet.ws.Row(row1).InsertRowsAbove(n);
			if (copied == null || copied.sheet.ws != sheet.ws)
				return;
			int from = copied.row1 >= row1 ? copied.row1 + n : copied.row1;
			sheet.ws.Cell(row1, 1).CopyFrom(sheet.ws.Range(from, 1, from + copied.row2 - copied.row1, XLHelper.MaxColumnNumber));
		}

		// removes the whole rows
		public void Delete()
		{
			sheet.ws.Rows(row1, row2).Delete();
		}
	}
}
