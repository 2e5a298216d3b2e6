/*
 * Builds the parts of an Open XML spreadsheet: a fixed stylesheet, column width entries, rows of
 * typed cells, and table definitions over a sheet range. Cells point at styles by position, so the
 * order of the fills and cell formats in GenerateStylesheet must stay in step with the ExcelStyle
 * enum at the end of the class. GenerateRow turns a list of values into cells with 1-based column
 * numbers, and GenerateCell picks a cell type from the runtime type of each value. Strings holding
 * a few HTML-like tags become rich text runs. Table ids come from a per-instance counter, so
 * tables built through the same instance get ids 1, 2, 3 and so on.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace JalleRio.OfficeUtil
{
    public abstract class ExcelFileGenerator
    {
        /// <summary>
        /// Three alternatives: a link with the href captured as link and its text as anchor, a bold
        /// span, or an italic span. The lazy quantifiers stop each match at the first closing tag,
        /// so nested tags are not treated as nesting. Only these exact lowercase tags match, and a
        /// link must have a double-quoted href as its only attribute; any other markup stays as
        /// plain text.
        /// </summary>
        public const string CellRegex = @"(<a href=""(?<link>.*?)"">(?<anchor>.*?)</a>)|(<b>(?<bold>.*?)</b>)|(<i>(?<italic>.*?)</i>)";
        /// <summary>
        /// The children are appended to the stylesheet in the order the SpreadsheetML schema
        /// requires: fonts, fills, borders, cell style formats, cell formats, cell styles,
        /// differential formats, table styles, colors. Changing that order can make Excel reject or
        /// repair the file.
        /// </summary>
        protected Stylesheet GenerateStylesheet()
        {
            Stylesheet ss = new Stylesheet();
            #region generate fonts
            // Font ids are positions in this list: 0 is Calibri 11, 1 is Tahoma 9 and 2 is Tahoma
            // 9 bold. Every cell format below uses FontId 0.
            Fonts fonts = new Fonts();
            Font normalFontData = new Font();
            {
                FontSize fontSize = new FontSize() { Val = 11 };
                FontName fontName = new FontName() { Val = "Calibri" };

                normalFontData.Append(fontSize);
                normalFontData.Append(fontName);
            }
            Font smallFontData = new Font();
            {
                FontSize fontSize = new FontSize() { Val = 9 };
                FontName fontName = new FontName() { Val = "Tahoma" };
                Color colorForecground = new Color { Indexed = 81 };
                FontCharSet fontCharSet = new FontCharSet { Val = 1 };

                smallFontData.Append(fontSize);
                smallFontData.Append(colorForecground);
                smallFontData.Append(fontName);
                smallFontData.Append(fontCharSet);
            }
            Font smallFontDataBold = new Font();
            {
                Bold bold = new Bold();
                FontSize fontSize = new FontSize { Val = 9 };
                Color colorForecground = new Color { Indexed = 81 };
                FontName fontName = new FontName() { Val = "Tahoma" };
                FontCharSet fontCharSet = new FontCharSet { Val = 1 };

                smallFontDataBold.Append(bold);
                smallFontDataBold.Append(fontSize);
                smallFontDataBold.Append(colorForecground);
                smallFontDataBold.Append(fontName);
                smallFontDataBold.Append(fontCharSet);
            }
            fonts.Append(normalFontData);
            fonts.Append(smallFontData);
            fonts.Append(smallFontDataBold);
            // The count is set by hand and must equal the number of fonts appended above.
            fonts.Count = 3;
            #endregion

            #region generate fills
            // Fill ids 0 (none) and 1 (gray125) are the two entries Excel reserves at the start of
            // the list, so the solid fills begin at id 2.
            Fills fills = new Fills();
            {
                Fill fillEmpty = new Fill
                {
                    PatternFill = new PatternFill { PatternType = PatternValues.None },
                };

                Fill fillGray125 = new Fill
                {
                    PatternFill = new PatternFill { PatternType = PatternValues.Gray125 },
                };

                // For a solid pattern Excel paints the cell with the foreground color, and here
                // the background is set to the same value.
                Fill fillHigh = new Fill
                {
                    PatternFill = new PatternFill
                    {
                        PatternType = PatternValues.Solid,
                        ForegroundColor = new ForegroundColor { Rgb = "FFFFD800" },
                        BackgroundColor = new BackgroundColor { Rgb = "FFFFD800" },
                    }
                };

                Fill fillCritical = new Fill
                {
                    PatternFill = new PatternFill
                    {
                        PatternType = PatternValues.Solid,
                        ForegroundColor = new ForegroundColor { Rgb = "FFFF6A00" },
                        BackgroundColor = new BackgroundColor { Rgb = "FFFF6A00" },
                    }
                };

                Fill fillPostCritical = new Fill
                {
                    PatternFill = new PatternFill
                    {
                        PatternType = PatternValues.Solid,
                        ForegroundColor = new ForegroundColor { Rgb = "FFF12828" },
                        BackgroundColor = new BackgroundColor { Rgb = "FFF12828" },
                    }
                };


                Fill fillInformation = new Fill
                {
                    PatternFill = new PatternFill
                    {
                        PatternType = PatternValues.Solid,
                        ForegroundColor = new ForegroundColor { Rgb = "FF00AAFF" },
                        BackgroundColor = new BackgroundColor { Rgb = "FF00AAFF" },
                    }
                };

                Fill fillNoScore = new Fill
                {
                    PatternFill = new PatternFill
                    {
                        PatternType = PatternValues.Solid,
                        ForegroundColor = new ForegroundColor { Rgb = "FFDCDCDC" },
                        BackgroundColor = new BackgroundColor { Rgb = "FFDCDCDC" },
                    }
                };

                fills.Append(fillEmpty);
                fills.Append(fillGray125);
                fills.Append(fillHigh);
                fills.Append(fillCritical);
                fills.Append(fillPostCritical);
                fills.Append(fillInformation);
                fills.Append(fillNoScore);
                // Must equal the seven fills appended above.
                fills.Count = 7;
            }
            #endregion

            #region borders
            // A single empty border, id 0, which every cell format refers to.
            Borders borders = new Borders();
            {
                Border border;
                LeftBorder left;
                RightBorder right;
                TopBorder top;
                BottomBorder bottom;
                DiagonalBorder diag;

                border = new Border();
                left = new LeftBorder();

                right = new RightBorder();
                top = new TopBorder();
                bottom = new BottomBorder();
                diag = new DiagonalBorder();
                border.Append(left);
                border.Append(right);
                border.Append(top);
                border.Append(bottom);
                border.Append(diag);

                borders.Append(border);

                borders.Count = 1;
            }
            #endregion

            #region format
            // The one base format, id 0, that every cell format below points to through FormatId =
            // 0.
            CellStyleFormats csfs = new CellStyleFormats();
            {
                CellFormat cf = new CellFormat
                {
                    NumberFormatId = 0,
                    FontId = 0,
                    FillId = 0,
                    BorderId = 0,
                };

                csfs.Append(cf);

                csfs.Count = 1;
            }
            // A cell's StyleIndex is a position in this list, and ExcelStyle names those
            // positions. For ExcelStyle values 1 to 5 the fill id is one higher, so WarningScore
            // (1) uses fill 2, HighScore (2) fill 3, CriticalScore (3) fill 4, InformationScore
            // (4) fill 5 and NoScoreData (5) fill 6.
            CellFormats cellFormats = new CellFormats();
            {
                CellFormat normalFormat = new CellFormat { NumberFormatId = 0, FontId = 0, FillId = 0, BorderId = 0, FormatId = 0 };
                CellFormat warningFormat = new CellFormat { NumberFormatId = 0, FontId = 0, FillId = 2, BorderId = 0, FormatId = 0, ApplyNumberFormat = true, ApplyFill = true };
                CellFormat highFormat = new CellFormat { NumberFormatId = 0, FontId = 0, FillId = 3, BorderId = 0, FormatId = 0, ApplyNumberFormat = true, ApplyFill = true };
                CellFormat criticalFormat = new CellFormat { NumberFormatId = 0, FontId = 0, FillId = 4, BorderId = 0, FormatId = 0, ApplyNumberFormat = true, ApplyFill = true };
                CellFormat informationFormat = new CellFormat { NumberFormatId = 0, FontId = 0, FillId = 5, BorderId = 0, FormatId = 0, ApplyNumberFormat = true, ApplyFill = true };
                CellFormat noScoreFormat = new CellFormat { NumberFormatId = 0, FontId = 0, FillId = 6, BorderId = 0, FormatId = 0, ApplyNumberFormat = true, ApplyFill = true };
                CellFormat curved = new CellFormat { NumberFormatId = 0, FontId = 0, FillId = 0, BorderId = 0, FormatId = 0, ApplyAlignment = true };
                // A rotation of 90 turns the text a quarter turn counterclockwise, so it reads
                // upward, as in narrow header cells.
                var alignment = new Alignment { TextRotation = 90U };
                curved.Append(alignment);

                //datetime
                //14 -> format is mm/dd/yy
                CellFormat datetimeFormat = new CellFormat { NumberFormatId = 14, FontId = 0, FillId = 0, BorderId = 0, FormatId = 0, ApplyNumberFormat = true, ApplyAlignment = true };

                cellFormats.Append(normalFormat);
                cellFormats.Append(warningFormat);
                cellFormats.Append(highFormat);
                cellFormats.Append(criticalFormat);
                cellFormats.Append(informationFormat);
                cellFormats.Append(noScoreFormat);
                cellFormats.Append(curved);
                cellFormats.Append(datetimeFormat);
                // Must equal the eight formats appended above, one per ExcelStyle value.
                cellFormats.Count = 8;
            }

            #endregion

            CellStyles css = new CellStyles();
            {
                // The built-in Normal style, linked to cell style format 0.
                CellStyle cs = new CellStyle
                {
                    Name = "Normal",
                    FormatId = 0,
                    BuiltinId = 0
                };

                css.Append(cs);
                css.Count = 1;
            }

            DifferentialFormats difs = new DifferentialFormats { Count = 0 };

            // TableStyleMedium9 is also the style GenerateTableDefinitionPart1Content gives each
            // table.
            TableStyles tableStyles = new TableStyles { Count = 0, DefaultTableStyle = "TableStyleMedium9", DefaultPivotStyle = "PivotStyleLight16" };

            Colors clrs = new Colors();
            // The list of recently used custom colors shown in Excel's color picker. It does not
            // affect how any cell looks.
            MruColors mrus = new MruColors();
            mrus.Append(new Color { Rgb = "FF3D25EF" });
            mrus.Append(new Color { Rgb = "FF3399FF" });
            clrs.Append(mrus);
            ss.Append(fonts);
            ss.Append(fills);
            ss.Append(borders);
            ss.Append(csfs);
            ss.Append(cellFormats);
            ss.Append(css);
            ss.Append(difs);
            ss.Append(tableStyles);
            ss.Append(clrs);


            return ss;
        }

        /// <summary>
        /// Min and Max are 1-based column numbers, and both ends are included. For example, (2, 4,
        /// 15) sets width 15 on columns B through D. CustomWidth tells Excel the width was set
        /// explicitly.
        /// </summary>
        protected Column CreateColumnData(UInt32 StartColumnIndex, UInt32 EndColumnIndex, double ColumnWidth)
        {
            return new Column
            {
                Min = StartColumnIndex,
                Max = EndColumnIndex,
                Width = ColumnWidth,
                CustomWidth = true,
            };
        }


        protected Row GenerateRow(int line, List<object> values)
        {
            Row row = new Row();
            for (int i = 0; i < values.Count; i++)
            {
                row.Append(GenerateCell(line, i + 1, values[i]));
            }
            return row;
        }

        /// <summary>
        /// The cell type is chosen from the runtime type of data: string, bool, int or DateTime.
        /// Null, and any other type such as long, double or decimal, leaves a cell that has only
        /// its reference.
        /// </summary>
        protected Cell GenerateCell(int line, int column, object data)
        {
            Cell cell = new Cell { CellReference = GetCellId(line, column) };
            if (data == null)
                return cell;
            if (data is string)
            {
                // Strings are written inline in the cell, not through a shared string table.
                cell.DataType = CellValues.InlineString;
                InlineString isd = new InlineString();
                // Only strings containing '<' are parsed for tags. A '<' that starts no match, as
                // in "1 < 2", skips the loop and comes out whole through the tail step below.
                if ((data as string).IndexOf("<") >= 0)
                {
                    Regex re = new Regex(CellRegex);
                    int last_index = 0;
                    // Each pass writes the plain text between the previous match and this one,
                    // then the formatted run, then moves last_index past the match. For example,
                    // "a <b>x</b> c" has a match at 2 of length 8, giving run "a ", bold run "x"
                    // and last_index 10. The tail " c" is added after the loop.
                    while (re.IsMatch(data as string, last_index))
                    {
                        Match ma = re.Match(data as string, last_index);
                        if (last_index != ma.Index)
                        {
                            var r = new Run();
                            // Preserve keeps leading and trailing spaces in pieces such as "a ",
                            // which XML whitespace handling would otherwise drop.
                            r.Append(new Text((data as string).Substring(last_index, ma.Index - last_index)) { Space = SpaceProcessingModeValues.Preserve });
                            isd.Append(r);
                        }
                        if (ma.Groups["anchor"].Success)
                        {
                            var r = new Run();
                            // No hyperlink is created: the link text and target are written as
                            // plain text, so <a href="u">site</a> becomes "site (u)".
                            r.Append(new Text(ma.Groups["anchor"].Value + " (" + ma.Groups["link"].Value + ")") { Space = SpaceProcessingModeValues.Preserve });
                            isd.Append(r);
                        }
                        else if (ma.Groups["bold"].Success)
                        {
                            var r = new Run();
                            r.Append(new Text(ma.Groups["bold"].Value) { Space = SpaceProcessingModeValues.Preserve });
                            var rpr = new RunProperties();
                            rpr.Append(new Bold());
                            r.RunProperties = rpr;
                            isd.Append(r);
                        }
                        else if (ma.Groups["italic"].Success)
                        {
                            var r = new Run();
                            r.Append(new Text(ma.Groups["italic"].Value) { Space = SpaceProcessingModeValues.Preserve });
                            var rpr = new RunProperties();
                            rpr.Append(new Italic());
                            r.RunProperties = rpr;
                            isd.Append(r);
                        }
                        last_index = ma.Index + ma.Length;
                    }
                    // Adds the text after the last match, or the whole string when nothing
                    // matched.
                    if (last_index != (data as string).Length)
                    {
                        var r = new Run();
                        r.Append(new Text((data as string).Substring(last_index, (data as string).Length - last_index)) { Space = SpaceProcessingModeValues.Preserve });
                        isd.Append(r);
                    }
                }
                else
                {
                    var text = new Text();
                    text.Text = data as string;
                    isd.Append(text);
                }
                cell.Append(isd);
            }
            else if ((data as bool?) != null)
            {
                cell.DataType = new EnumValue<CellValues>(CellValues.Boolean);
                cell.CellValue = new CellValue((bool)data ? "1" : "0");
            }
            else if ((data as int?) != null)
            {
                cell.DataType = new EnumValue<CellValues>(CellValues.Number);
                cell.CellValue = new CellValue(((int)data).ToString());
            }
            else if ((data as DateTime?) != null)
            {
                var dt = (DateTime)data;
                // MinValue and MaxValue are treated as "no date" and produce an empty cell through
                // the null case.
                if (dt == DateTime.MinValue || dt == DateTime.MaxValue)
                {
                    return GenerateCell(line, column, null);
                }
                // ToOADate gives whole days since the OLE Automation epoch plus the time of day as
                // a fraction, so noon gives a value ending in .5. The invariant culture keeps '.'
                // as the decimal separator. No DataType is set, so the value is read as a number
                // and shown as a date by style 7.
                cell.CellValue = new CellValue(dt.ToOADate().ToString(CultureInfo.InvariantCulture));
                cell.StyleIndex = DocumentFormat.OpenXml.UInt32Value.FromUInt32((uint)ExcelStyle.DateTime);
            }
            else
            {
                Trace.WriteLine("defensive programming generatecell");
            }
            return cell;
        }

        protected static string GetCellId(int line, int column)
        {
            return GetColumnName(column) + line;
        }

        /// <summary>
        /// Converts a number to base 26 with digits A to Z and no zero digit. For 28: modulo 1
        /// gives 'B' and dividend (28 - 1) / 26 = 1, then modulo 0 gives 'A' and dividend 0, so the
        /// result is "AB". For 26: modulo 25 gives 'Z' and dividend 0, so the result is "Z". A zero
        /// or negative column gives an empty string.
        /// </summary>
        protected static string GetColumnName(int column)
        {
            int dividend = column;
            string columnName = String.Empty;
            int modulo;

            while (dividend > 0)
            {
                modulo = (dividend - 1) % 26;
                columnName = Convert.ToChar(65 + modulo).ToString() + columnName;
                dividend = (dividend - modulo) / 26;
            }
            return columnName;
        }

        /// <summary>
        /// Each table definition built by this instance takes the next value, so ids stay distinct
        /// within it. A new instance starts again at 1.
        /// </summary>
        private uint tableId = 1;

        /// <summary>
        /// The range starts at A1, so numberOfLine counts the header row. For example, 3 columns
        /// and 10 lines give "A1:C10", used for both the table and its filter. Each entry in
        /// columns is cast with as string, so a non-string entry gives a null column name.
        /// </summary>
        protected void GenerateTableDefinitionPart1Content(TableDefinitionPart tableDefinitionPart, List<object> columns, string name, int numberOfLine)
        {
            string range = GetCellId(1, 1) + ":" + GetCellId(numberOfLine, columns.Count);
            // Spaces are replaced with underscores because a table display name cannot contain
            // spaces.
            Table table = new Table { Id = new UInt32Value(tableId++), Name = name, DisplayName = name.Replace(" ", "_"), Reference = range, TotalsRowShown = false };
            AutoFilter autoFilter = new AutoFilter { Reference = range };
            TableColumns tableColumns = new TableColumns { Count = new UInt32Value((uint)columns.Count) };
            for (int i = 0; i < columns.Count; i++)
            {
                TableColumn tc = new TableColumn { Id = new UInt32Value((uint)i + 1), Name = columns[i] as string };
                tableColumns.Append(tc);
            }
            TableStyleInfo tableStyleInfo = new TableStyleInfo { Name = "TableStyleMedium9", ShowFirstColumn = false, ShowLastColumn = false, ShowRowStripes = true, ShowColumnStripes = false };

            // The children are added in the order the schema requires: filter, columns, then style
            // info.
            table.Append(autoFilter);
            table.Append(tableColumns);
            table.Append(tableStyleInfo);

            tableDefinitionPart.Table = table;
        }

        /// <summary>
        /// Each value is a position in the CellFormats list built by GenerateStylesheet and is used
        /// as Cell.StyleIndex. Inserting a format there shifts every value after it.
        /// </summary>
        protected enum ExcelStyle : uint
        {
            Normal = 0,
            WarningScore = 1,
            HighScore = 2,
            CriticalScore = 3,
            InformationScore = 4,
            NoScoreData = 5,
            Curved = 6,
            DateTime = 7,
        };
    }
}
