// Stand-in for Microsoft.Office.Interop.Excel, which needs Excel, a COM host program that
// cannot run here. It holds only the members that EscalationMail calls, and keeps the cells in
// a ClosedXML workbook that Close(true, file, ...) saves as an .xlsx file.
using System;
using System.Collections.Generic;
using ClosedXML.Excel;

namespace Microsoft.Office.Interop.Excel
{
    public class Application
    {
        public int SheetsInNewWorkbook { get; set; }
        public Workbooks Workbooks { get; } = new Workbooks();

        public Application()
        {
            Workbooks.Application = this;
        }

        public void Quit()
        {
        }
    }

    public class Workbooks
    {
        internal Application Application;

        public _Workbook Add(object Template)
        {
            return new _Workbook(Application.SheetsInNewWorkbook);
        }

        public void Close()
        {
        }
    }

    public class _Workbook
    {
        readonly XLWorkbook book = new XLWorkbook();

        /// <summary>The sheets by their number, counted from 1.</summary>
        public Dictionary<int, _Worksheet> Worksheets { get; } = new Dictionary<int, _Worksheet>();

        internal _Workbook(int sheets)
        {
            for (int i = 1; i <= sheets; i++)
                Worksheets[i] = new _Worksheet(book.AddWorksheet("Sheet" + i));
        }

        public void Close(object SaveChanges, object Filename, object RouteWorkbook)
        {
            if (true.Equals(SaveChanges))
                book.SaveAs((string)Filename);
            book.Dispose();
        }
    }

    public class _Worksheet
    {
        readonly IXLWorksheet sheet;

        internal _Worksheet(IXLWorksheet sheet)
        {
            this.sheet = sheet;
        }

        /// <summary>Cells[row, column] is the one cell there, counted from 1.</summary>
        public Range Cells
        {
            get { return new Range(sheet.Range(1, 1, 1, 1)); }
        }

        public Range get_Range(object Cell1, object Cell2)
        {
            return new Range(sheet.Range(((Range)Cell1).range.FirstCell(), ((Range)Cell2).range.LastCell()));
        }
    }

    public class Range
    {
        internal readonly IXLRange range;

        internal Range(IXLRange range)
        {
            this.range = range;
        }

        public Range this[int RowIndex, int ColumnIndex]
        {
            get { return new Range(range.Worksheet.Range(RowIndex, ColumnIndex, RowIndex, ColumnIndex)); }
        }

        /// <summary>
        /// Takes a two-dimensional array: its cells fill the range from the top left, what falls
        /// outside the range is left out, and null leaves a cell empty.
        /// </summary>
        public object Value2
        {
            set
            {
                Array values = (Array)value;
                int rows = Math.Min(values.GetLength(0), range.RowCount());
                int columns = Math.Min(values.GetLength(1), range.ColumnCount());
                for (int r = 0; r < rows; r++)
                    for (int c = 0; c < columns; c++)
                    {
                        object cell = values.GetValue(values.GetLowerBound(0) + r, values.GetLowerBound(1) + c);
                        if (cell != null)
                            range.Cell(r + 1, c + 1).Value = cell;
                    }
            }
        }

        public Font Font
        {
            get { return new Font(range); }
        }

        public Interior Interior
        {
            get { return new Interior(range); }
        }
    }

    public class Font
    {
        readonly IXLRange range;

        internal Font(IXLRange range)
        {
            this.range = range;
        }

        public bool Bold
        {
            set { range.Style.Font.Bold = value; }
        }
    }

    public class Interior
    {
        readonly IXLRange range;

        internal Interior(IXLRange range)
        {
            this.range = range;
        }

        /// <summary>An OLE colour, 0x00BBGGRR.</summary>
        public int Color
        {
            set { range.Style.Fill.BackgroundColor = XLColor.FromArgb(value & 0xFF, (value >> 8) & 0xFF, (value >> 16) & 0xFF); }
        }
    }
}
