using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using PingCastle.Healthcheck;
using PingCastle.Rules;
using JalleRio.OfficeUtil;

namespace JalleRio
{
	/// <summary>
	/// Writes a one-sheet workbook with a header row of rule IDs and one row per domain. Point
	/// cells are coloured by severity, and hover notes sit on the headers, domain names and
	/// findings.
	/// </summary>
	public class ExportRulesAnalysis : ExcelFileGenerator
	{
		public void GenerateReport(Stream stream, ExportRulesAnalysisData data)
		{
			using (SpreadsheetDocument spreadsheetDocument = SpreadsheetDocument.Create(stream, SpreadsheetDocumentType.Workbook, true))
			{
				WorkbookPart workbookPart = spreadsheetDocument.AddWorkbookPart();
				Workbook workbook = new Workbook();
				workbook.AddNamespaceDeclaration("r", "http://schemas.openxmlformats.org/officeDocument/2006/relationships");
				// Style indices 1 to 6 used in the sheet refer to cell formats from
				// GenerateStylesheet.
				WorkbookStylesPart workbookStylesPart = workbookPart.AddNewPart<WorkbookStylesPart>();
				workbookStylesPart.Stylesheet = this.GenerateStylesheet();
				workbookStylesPart.Stylesheet.Save();
				Sheets sheets = new Sheets();
				workbook.Append(new OpenXmlElement[]
				{
					sheets
				});
				workbookPart.Workbook = workbook;
				// Id must equal the relationship ID given to the worksheet part below.
				Sheet element = new Sheet
				{
					Name = "Rules",
					SheetId = 1U,
					Id = "rId1"
				};
				sheets.Append(new OpenXmlElement[]
				{
					element
				});
				WorksheetPart worksheetPart = workbookPart.AddNewPart<WorksheetPart>("rId1");
				this.GenerateSheet(worksheetPart, data);
			}
		}

		private void GenerateSheet(WorksheetPart worksheetPart, ExportRulesAnalysisData Model)
		{
			Worksheet worksheet = new Worksheet();
			// The comments part is tied to the sheet by relationship type. Only the VML drawing is
			// referenced by ID, from the LegacyDrawing at the end.
			WorksheetCommentsPart worksheetCommentsPart = worksheetPart.AddNewPart<WorksheetCommentsPart>("rId2");
			VmlDrawingPart vmlDrawingPart = worksheetPart.AddNewPart<VmlDrawingPart>("rId1");
			Comments comments = new Comments();
			Authors authors = new Authors();
			Author element = new Author
			{
				Text = "PingCastle"
			};
			authors.Append(new OpenXmlElement[]
			{
				element
			});
			CommentList commentList = new CommentList();
			List<ExportRulesAnalysis.XlsComment> xlsComments = new List<ExportRulesAnalysis.XlsComment>();
			// Worksheet children must keep schema order: columns, then sheet data, then the legacy
			// drawing.
			Columns element2 = new Columns();
			element2.Append(new OpenXmlElement[]
			{
				this.CreateColumnData(1U, 1U, 30.0)
			});
			// Row 1 holds the rule IDs, so domain rows start at row 2.
			Row row = new Row
			{
				RowIndex = 1U,
				Spans = new ListValue<StringValue>
				{
					InnerText = "1:80"
				},
				Height = 147.75
			};
			row.Append(new OpenXmlElement[]
			{
				this.GenerateCell(1, 1, null)
			});
			List<RuleBase<HealthcheckData>> rules = RuleSet<HealthcheckData>.Rules;
			for (int i = 0; i < Model.Risks.Count; i++)
			{
				element2.Append(new OpenXmlElement[]
				{
					this.CreateColumnData((uint)(2 + i), (uint)(2 + i), 5.0)
				});
				Cell cell = this.GenerateCell(1, 2 + i, Model.Risks[i]);
				cell.StyleIndex = 6U;
				// FirstOrDefault runs the lambda immediately, so it sees the current i. A rule ID
				// with no matching rule gets no note.
				RuleBase<HealthcheckData> ruleBase = rules.Where((RuleBase<HealthcheckData> r) => r.RiskId == Model.Risks[i]).FirstOrDefault<RuleBase<HealthcheckData>>();
				if (ruleBase != null)
				{
					xlsComments.Add(new ExportRulesAnalysis.XlsComment
					{
						line = 1,
						column = 2 + i,
						text = string.Concat(new string[]
						{
							"Id: ",
							ruleBase.RiskId,
							"\r\nTitle: ",
							ruleBase.Title,
							"\r\nDescription: ",
							ruleBase.Description
						})
					});
				}
				row.Append(new OpenXmlElement[]
				{
					cell
				});
			}
			worksheet.Append(new OpenXmlElement[]
			{
				element2
			});
			SheetData sheetData = new SheetData();
			sheetData.Append(new OpenXmlElement[]
			{
				row
			});
			// num is a single cursor into Anomalies shared by all rows and only moves forward.
			// This works because findings are sorted like the rows and columns.
			int num = 0;
			int num2 = 0;
			foreach (ExportRulesAnalysisDataDomain exportRulesAnalysisDataDomain in Model.DomainNames)
			{
				int num3 = num2;
				Row row2 = new Row();
				row2.Append(new OpenXmlElement[]
				{
					this.GenerateCell(2 + num3, 1, exportRulesAnalysisDataDomain.Name)
				});
				int num4 = 2 + num3;
				int num5 = 1;
				string text = exportRulesAnalysisDataDomain.Name;
				// The SID is shown in parentheses only when present.
				string str = (!string.IsNullOrEmpty(exportRulesAnalysisDataDomain.SID)) ? (" (" + exportRulesAnalysisDataDomain.SID + ")") : null;
				string str2;
				// Generation.Value throws if HasData is true but Generation is null; the data
				// constructor sets both.
				if (!exportRulesAnalysisDataDomain.HasData)
				{
					str2 = null;
				}
				else
				{
					str2 = string.Concat(new object[]
					{
						"\r\nScore: ",
						exportRulesAnalysisDataDomain.GlobalScore,
						"\r\n+ StaleObjects: ",
						exportRulesAnalysisDataDomain.StaleObjectsScore,
						"\r\n+ Privileged groups: ",
						exportRulesAnalysisDataDomain.PrivilegiedGroupScore,
						"\r\n+ Trust: ",
						exportRulesAnalysisDataDomain.TrustScore,
						"\r\n+ Anomaly: ",
						exportRulesAnalysisDataDomain.AnomalyScore,
						"\r\nLast Audited: ",
						exportRulesAnalysisDataDomain.Generation.Value.ToString("u")
					});
				}
				xlsComments.Add(new ExportRulesAnalysis.XlsComment
				{
					line = num4,
					column = num5,
					text = text + str + str2
				});
				// Findings for rules outside the column list have no cell, so they are skipped.
				while (Model.Anomalies.Count > num && !Model.Risks.Contains(Model.Anomalies[num].RiskID))
				{
					num++;
				}
				for (int i = 0; i < Model.Risks.Count; i++)
				{
					Cell cell2 = null;
					if (Model.Anomalies.Count > num)
					{
						ExportRulesAnalysisDataAnomaly anomalie = Model.Anomalies[num];
						// A cell is filled only when the cursor's finding belongs to this domain
						// and this column. Otherwise the cursor waits for a later cell or row.
						if (exportRulesAnalysisDataDomain.ID == anomalie.DomainID && anomalie.RiskID == Model.Risks[i])
						{
							do
							{
								// Consume the matched finding, then skip any following ones whose
								// rule has no column.
								num++;
							}
							while (Model.Anomalies.Count > num && !Model.Risks.Contains(Model.Anomalies[num].RiskID));
							cell2 = this.GenerateCell(2 + num3, 2 + i, anomalie.Points);
							// Severity bands: 0 gives style 4, 1 to 10 style 1, 11 to 30 style 2,
							// above 30 style 3. For example, 15 points gives style 2.
							if (anomalie.Points == 0)
							{
								cell2.StyleIndex = 4U;
							}
							else if (anomalie.Points <= 10)
							{
								cell2.StyleIndex = 1U;
							}
							else if (anomalie.Points <= 30)
							{
								cell2.StyleIndex = 2U;
							}
							else
							{
								cell2.StyleIndex = 3U;
							}
							List<ExportRulesAnalysis.XlsComment> list = xlsComments;
							ExportRulesAnalysis.XlsComment item = new ExportRulesAnalysis.XlsComment();
							item.line = 2 + num3;
							item.column = 2 + i;
							item.text = "Domain: " + exportRulesAnalysisDataDomain.Name + "\r\nRiskId: " + anomalie.RiskID + "\r\nPoints: " + anomalie.Points + "\r\nRationale: " + anomalie.Rationale;
							list.Add(item);
						}
					}
					if (cell2 == null)
					{
						cell2 = this.GenerateCell(2 + num3, 2 + i, null);
						// Empty cells are shaded only for domains without data. The data
						// constructor always sets HasData.
						if (!exportRulesAnalysisDataDomain.HasData)
						{
							cell2.StyleIndex = 5U;
						}
					}
					row2.Append(new OpenXmlElement[]
					{
						cell2
					});
				}
				num2++;
				sheetData.Append(new OpenXmlElement[]
				{
					row2
				});
			}
			// With no domains, row 2 holds a "no data" marker instead.
			if (Model.DomainNames.Count == 0)
			{
				sheetData.Append(new OpenXmlElement[]
				{
					this.GenerateRow(2, new List<object>
					{
						"no data"
					})
				});
			}
			worksheet.Append(new OpenXmlElement[]
			{
				sheetData
			});
			// Each note needs an entry here holding its text and a VML shape positioning it. Both
			// are built from the same list.
			foreach (ExportRulesAnalysis.XlsComment comment in xlsComments)
			{
				commentList.Append(new OpenXmlElement[]
				{
					this.GenerateComment(comment)
				});
			}
			// Authors must precede the comment list. AuthorId 0 refers to the single author added
			// above.
			comments.Append(new OpenXmlElement[]
			{
				authors
			});
			comments.Append(new OpenXmlElement[]
			{
				commentList
			});
			worksheetCommentsPart.Comments = comments;
			this.GenerateVmlDrawingPart1Content(vmlDrawingPart, xlsComments);
			// Must match the ID given to the VML drawing part.
			LegacyDrawing element3 = new LegacyDrawing
			{
				Id = "rId1"
			};
			worksheet.Append(new OpenXmlElement[]
			{
				element3
			});
			worksheetPart.Worksheet = worksheet;
		}

		/// <summary>
		/// Builds a note from a bold "PingCastle:" heading run followed by a run with the note
		/// text.
		/// </summary>
		private Comment GenerateComment(ExportRulesAnalysis.XlsComment comment)
		{
			Comment comment2 = new Comment
			{
				Reference = ExcelFileGenerator.GetCellId(comment.line, comment.column),
				AuthorId = 0U
			};
			CommentText element = new CommentText();
			Run element2 = new Run();
			RunProperties element3 = new RunProperties();
			Bold element4 = new Bold();
			FontSize element5 = new FontSize
			{
				Val = 9.0
			};
			Color element6 = new Color
			{
				Indexed = 81U
			};
			RunFont element7 = new RunFont
			{
				Val = "Tahoma"
			};
			RunPropertyCharSet element8 = new RunPropertyCharSet
			{
				Val = 1
			};
			element3.Append(new OpenXmlElement[]
			{
				element4
			});
			element3.Append(new OpenXmlElement[]
			{
				element5
			});
			element3.Append(new OpenXmlElement[]
			{
				element6
			});
			element3.Append(new OpenXmlElement[]
			{
				element7
			});
			element3.Append(new OpenXmlElement[]
			{
				element8
			});
			Text text = new Text();
			text.Text = "PingCastle:";
			element2.Append(new OpenXmlElement[]
			{
				element3
			});
			element2.Append(new OpenXmlElement[]
			{
				text
			});
			Run run = new Run();
			RunProperties element9 = new RunProperties();
			FontSize element10 = new FontSize
			{
				Val = 9.0
			};
			Color element11 = new Color
			{
				Indexed = 81U
			};
			RunFont element12 = new RunFont
			{
				Val = "Tahoma"
			};
			RunPropertyCharSet element13 = new RunPropertyCharSet
			{
				Val = 1
			};
			element9.Append(new OpenXmlElement[]
			{
				element10
			});
			element9.Append(new OpenXmlElement[]
			{
				element11
			});
			element9.Append(new OpenXmlElement[]
			{
				element12
			});
			element9.Append(new OpenXmlElement[]
			{
				element13
			});
			// Preserve keeps the leading newline that puts the text under the heading.
			Text text2 = new Text
			{
				Space = SpaceProcessingModeValues.Preserve
			};
			text2.Text = "\n" + comment.text;
			run.Append(new OpenXmlElement[]
			{
				element9
			});
			run.Append(new OpenXmlElement[]
			{
				text2
			});
			element.Append(new OpenXmlElement[]
			{
				element2
			});
			element.Append(new OpenXmlElement[]
			{
				run
			});
			comment2.Append(new OpenXmlElement[]
			{
				element
			});
			return comment2;
		}

		/// <summary>
		/// Writes raw VML with one hidden note shape per comment, linked to its cell by x:Row and
		/// x:Column. The note text lives in the comments part, so none is written here.
		/// </summary>
		private void GenerateVmlDrawingPart1Content(VmlDrawingPart vmlDrawingPart1, List<ExportRulesAnalysis.XlsComment> comments)
		{
			XmlTextWriter xmlTextWriter = new XmlTextWriter(vmlDrawingPart1.GetStream(FileMode.Create), Encoding.UTF8);
			xmlTextWriter.WriteRaw("<xml xmlns:v=\"urn:schemas-microsoft-com:vml\" xmlns:o=\"urn:schemas-microsoft-com:office:office\" xmlns:x=\"urn:schemas-microsoft-com:office:excel\">\r\n  <o:shapelayout v:ext=\"edit\">\r\n    <o:idmap v:ext=\"edit\" data=\"1\"/>\r\n  </o:shapelayout>\r\n  <v:shapetype id=\"_x0000_t202\" coordsize=\"21600,21600\" o:spt=\"202\"\r\n  path=\"m,l,21600r21600,l21600,xe\">\r\n    <v:stroke joinstyle=\"miter\"/>\r\n    <v:path gradientshapeok=\"t\" o:connecttype=\"rect\"/>\r\n  </v:shapetype>\r\n  \r\n");
			using (List<ExportRulesAnalysis.XlsComment>.Enumerator enumerator = comments.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					ExportRulesAnalysis.XlsComment comment = enumerator.Current;
					// Shape IDs only need to be distinct, so a dashless GUID is used. x:Row and
					// x:Column are zero-based, hence the minus one.
					xmlTextWriter.WriteRaw(string.Concat(new object[]
					{
						"<v:shape id=\"",
						Guid.NewGuid().ToString().Replace("-", ""),
						"\" type=\"#_x0000_t202\" style='position:absolute;\r\n  margin-left:195pt;margin-top:620.25pt;width:108pt;height:59.25pt;z-index:1;\r\n  visibility:hidden' fillcolor=\"#ffffe1\" o:insetmode=\"auto\">\r\n    <v:fill color2=\"#ffffe1\"/>\r\n    <v:shadow on=\"t\" color=\"black\" obscured=\"t\"/>\r\n    <v:path o:connecttype=\"none\"/>\r\n    <v:textbox style='mso-direction-alt:auto'>\r\n      <div style='text-align:left'></div>\r\n    </v:textbox>\r\n    <x:ClientData ObjectType=\"Note\">\r\n      <x:MoveWithCells/>\r\n      <x:SizeWithCells/>\r\n      <x:Anchor>\r\n        ",
						ExportRulesAnalysis.GetAnchorCoordinatesForVMLCommentShape(comment),
						"\r\n      </x:Anchor>\r\n      <x:AutoFill>False</x:AutoFill>\r\n      <x:Row>",
						comment.line - 1,
						"</x:Row>\r\n      <x:Column>",
						comment.column - 1,
						"</x:Column>\r\n    </x:ClientData>\r\n  </v:shape>\r\n"
					}));
				}
			}
			xmlTextWriter.WriteRaw("</xml>");
			xmlTextWriter.Flush();
			xmlTextWriter.Close();
		}

		/// <summary>
		/// Anchor fields are left column, left offset, top row, top offset, right column, right
		/// offset, bottom row and bottom offset, with zero-based rows and columns. The box starts
		/// two columns right of the cell and spans eleven columns and seven rows. For example, line
		/// 3, column 2 gives "3,15,2,10,14,15,9,4".
		/// </summary>
		private static string GetAnchorCoordinatesForVMLCommentShape(ExportRulesAnalysis.XlsComment comment)
		{
			int line = comment.line;
			int column = comment.column;
			int[] array = new int[]
			{
				0,
				0,
				0,
				0,
				0,
				0,
				0,
				0
			};
			int num = line - 1;
			array[0] = column + 1;
			array[1] = 15;
			array[2] = num;
			array[4] = column + 12;
			array[5] = 15;
			array[6] = num + 7;
			// Header notes use different top and bottom offsets.
			if (num == 0)
			{
				array[3] = 2;
				array[7] = 16;
			}
			else
			{
				array[3] = 10;
				array[7] = 4;
			}
			return string.Join(",", new List<int>(array).ConvertAll<string>((int x) => x.ToString()).ToArray());
		}

		/// <summary>
		/// Target of one hover note. line and column are 1-based, with row 1 being the header.
		/// </summary>
		private class XlsComment
		{
			public int line { get; set; }

			public int column { get; set; }

			public string text { get; set; }
		}
	}
}
