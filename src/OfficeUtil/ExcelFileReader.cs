/*
 * Turns one worksheet of an Open XML spreadsheet into a DataTable of text. GetWorksheetPart finds
 * a sheet by name, ignoring case, and a subclass passes that part to ReadData. ReadData names the
 * columns from the first row. It then adds each later row until one whose first stored cell is
 * empty, placing values by the column letters of their references. GetCellValue supplies every
 * text.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace JalleRio.OfficeUtil
{
    public abstract class ExcelFileReader
    {
        protected DataTable ReadData(SpreadsheetDocument spreadSheetDocument, WorksheetPart worksheetPart)
        {
            // A sheet without rows makes ElementAt below throw.
            IEnumerable<Row> rows = worksheetPart.Worksheet.GetFirstChild<SheetData>().Descendants<Row>();
            DataTable data = new DataTable();
            Trace.WriteLine("Reading new sheet");
            int numColumn = 0;
            foreach (Cell r in rows.ElementAt(0))
            {
                var cell = GetCellValue(spreadSheetDocument, r);
                Trace.WriteLine("Column: " + cell);
                // An empty header cell is not stored, so unnamed columns fill the gap.
                while (numColumn < GetColumnFromReference(r.CellReference.Value))
                {
                    data.Columns.Add();
                    numColumn++;
                }
                // A repeated header text makes this Add throw. Headers in A and C give three
                // columns, the middle one unnamed, with numColumn 3.
                data.Columns.Add(cell);
                numColumn++;
            }
            Trace.WriteLine("Reading rows with num column = " + numColumn);
            int numRow = 1;
            foreach (Row row in rows)
            {
                Trace.WriteLine("row " + (numRow++));
                bool stop = false;
                DataRow r = data.NewRow();
                for (int cellNum = 0; cellNum < row.Descendants<Cell>().Count(); cellNum++)
                {
                    var cell = row.Descendants<Cell>().ElementAt(cellNum);
                    String cellReference = cell.CellReference.Value;
                    int nColInCell = GetColumnFromReference(cellReference);
                    String text = GetCellValue(spreadSheetDocument, cell);
                    // Only the first stored cell is tested, so when A is not stored the next cell
                    // decides.
                    if (cellNum == 0)
                    {
                        if (string.IsNullOrEmpty(text))
                        {
                            Trace.WriteLine("end of sheet because Ax is empty");
                            stop = true;
                            break;
                        }
                    }
                    // Cells right of the last header column are dropped, and columns a row skips
                    // stay unset.
                    if (nColInCell < numColumn)
                    {
                        r[nColInCell] = text;
                    }
                }
                if (stop)
                    break;
                // A row with no cells is still added, with every column unset.
                data.Rows.Add(r);
            }
            // The loop also added the header row as data, so it is removed here; it is missing when
            // the header's first cell is empty.
            if (data.Rows.Count > 0)
                data.Rows.RemoveAt(0);
            return data;
        }
        /// <summary>
        /// Maps the first run of letters in a reference to a zero-based column index in base 26.
        /// For "AB12", B gives 2 and A gives 1×26, for a total of 28, so the result is 27.
        /// </summary>
        int GetColumnFromReference(string CellReference)
        {
            int columnNumber = 0;

            Regex regex = new Regex("[A-Za-z]+");
            Match match = regex.Match(CellReference);

            string characterPart = match.Value.ToUpper();

            // Combine character values to get cumulative column number (will be base 26)
            int multiplier = 1;
            for (int i = characterPart.Length - 1; i >= 0; i--)
            {
                columnNumber += multiplier * (characterPart[i] - 64);
                multiplier = ((i - 1) >= 0) ? multiplier * 26 : 1;
            }
            return columnNumber-1;

        }

        public WorksheetPart GetWorksheetPart(WorkbookPart workbookPart, string sheetName)
        {
            // First throws when no sheet has the name. Otherwise the sheet's relationship id leads
            // to its worksheet part.
            string relId = workbookPart.Workbook.Descendants<Sheet>().First(s => sheetName.Equals(s.Name, StringComparison.InvariantCultureIgnoreCase)).Id;
            return (WorksheetPart)workbookPart.GetPartById(relId);
        }

        public static string GetCellValue(SpreadsheetDocument document, Cell cell)
        {
            // Without a single Text element, an inline string falls back to the joined text of all
            // its children.
            if (cell.DataType != null && cell.DataType.Value == CellValues.InlineString)
            {
                if (cell.InlineString.Text != null)
                {
                    return cell.InlineString.Text.Text;
                }
                return cell.InlineString.InnerText;
            }
            
            else if (cell.DataType != null && cell.DataType.Value == CellValues.SharedString && cell.CellValue != null)
            {
                string value = cell.CellValue.InnerXml;
                return document.WorkbookPart.SharedStringTablePart.SharedStringTable.ChildElements[Int32.Parse(value)].InnerText;
            }
            // Other cells return their stored text unformatted, such as a number, or null when no
            // value is stored.
            if (cell.CellValue == null)
                return null;
            return cell.CellValue.InnerXml;
        }
    }
}
