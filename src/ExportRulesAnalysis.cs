/*
 * Writes an Excel workbook with a single "Rules" sheet that cross-tabulates domains against rule
 * ids, showing the points each domain scored on each rule with severity coloring and hover notes.
 * GenerateReport creates the package, stylesheet and sheet entry, then hands the worksheet part to
 * GenerateSheet. GenerateSheet builds the header row and one row per domain while collecting
 * XlsComment records. It then turns that one list into the comments part through GenerateComment,
 * and into positioned VML note shapes through GenerateVmlDrawingPart1Content. Findings are
 * consumed in a single forward pass, so the data lists must arrive sorted as
 * ExportRulesAnalysisData sorts them.
 */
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
	public class ExportRulesAnalysis : ExcelFileGenerator
	{
		public void GenerateReport(Stream stream, ExportRulesAnalysisData data)
		{
			// Passing true for autoSave means disposing at the end of this block writes every part
			// into stream, so the stream holds the finished file only after this method returns.
			using (SpreadsheetDocument spreadsheetDocument = SpreadsheetDocument.Create(stream, SpreadsheetDocumentType.Workbook, true))
			{
				WorkbookPart workbookPart = spreadsheetDocument.AddWorkbookPart();
				Workbook workbook = new Workbook();
				workbook.AddNamespaceDeclaration("r", "http://schemas.openxmlformats.org/officeDocument/2006/relationships");
				WorkbookStylesPart workbookStylesPart = workbookPart.AddNewPart<WorkbookStylesPart>();
				workbookStylesPart.Stylesheet = this.GenerateStylesheet();
				workbookStylesPart.Stylesheet.Save();
				Sheets sheets = new Sheets();
				workbook.Append(sheets);
				workbookPart.Workbook = workbook;
				// The Id must equal the relationship id given to the worksheet part below, since
				// that id is what links this sheet entry to its content.
				Sheet sheet = new Sheet
				{
					Name = "Rules",
					SheetId = 1U,
					Id = "rId1"
				};
				sheets.Append(sheet);
				WorksheetPart worksheetPart = workbookPart.AddNewPart<WorksheetPart>("rId1");
				this.GenerateSheet(worksheetPart, data);
			}
		}

		private void GenerateSheet(WorksheetPart worksheetPart, ExportRulesAnalysisData data)
		{
			Worksheet worksheet = new Worksheet();
			// Relationship ids are scoped to this worksheet part, so this "rId1" does not clash
			// with the workbook's "rId1". The LegacyDrawing appended at the end refers to the VML
			// part by it.
			WorksheetCommentsPart worksheetCommentsPart = worksheetPart.AddNewPart<WorksheetCommentsPart>("rId2");
			VmlDrawingPart vmlDrawingPart = worksheetPart.AddNewPart<VmlDrawingPart>("rId1");
			Comments comments = new Comments();
			Authors authors = new Authors();
			// There is only this one author, so every note built by GenerateComment uses AuthorId
			// 0.
			Author author = new Author
			{
				Text = "PingCastle"
			};
			authors.Append(author);
			CommentList commentList = new CommentList();
			List<XlsComment> xlsComments = new List<XlsComment>();
			Columns columns = new Columns();
			// Column 1 holds domain names at width 30, and each rule column added below is 5 wide.
			columns.Append(this.CreateColumnData(1U, 1U, 30.0));
			Row row = new Row
			{
				RowIndex = 1U,
				Spans = new ListValue<StringValue>
				{
					InnerText = "1:80"
				},
				Height = 147.75
			};
			// The corner cell stays empty. Rule index i sits in column 2 + i and domain index d in
			// row 2 + d; every cell and note below uses this layout.
			row.Append(this.GenerateCell(1, 1, null));
			List<RuleBase<HealthcheckData>> rules = RuleSet<HealthcheckData>.Rules;
			for (int i = 0; i < data.Risks.Count; i++)
			{
				columns.Append(this.CreateColumnData((uint)(2 + i), (uint)(2 + i), 5.0));
				Cell cell = this.GenerateCell(1, 2 + i, data.Risks[i]);
				cell.StyleIndex = (uint)ExcelStyle.Curved;
				// A header gets a hover note only when its id matches a loaded rule; otherwise the
				// cell shows just the id.
				RuleBase<HealthcheckData> ruleBase = rules.Where(r => r.RiskId == data.Risks[i]).FirstOrDefault();
				if (ruleBase != null)
				{
					xlsComments.Add(new XlsComment
					{
						line = 1,
						column = 2 + i,
						text = "Id: " + ruleBase.RiskId + "\r\nTitle: " + ruleBase.Title + "\r\nDescription: " + ruleBase.Description
					});
				}
				row.Append(cell);
			}
			worksheet.Append(columns);
			SheetData sheetData = new SheetData();
			sheetData.Append(row);
			// anomalyIndex is a single cursor into Anomalies shared by all rows and only moves
			// forward. This works because findings are sorted like the rows and columns.
			int anomalyIndex = 0;
			int domainIndex = 0;
			foreach (ExportRulesAnalysisDataDomain domain in data.DomainNames)
			{
				Row domainRow = new Row();
				domainRow.Append(this.GenerateCell(2 + domainIndex, 1, domain.Name));
				// A null sid or scores adds nothing when concatenated, so the note holds only the
				// parts that exist.
				string sid = (!string.IsNullOrEmpty(domain.SID)) ? (" (" + domain.SID + ")") : null;
				string scores;
				// Generation.Value is read only when HasData is true, so any domain marked as
				// having data must carry a generation date.
				if (!domain.HasData)
				{
					scores = null;
				}
				else
				{
					scores = "\r\nScore: " + domain.GlobalScore
						+ "\r\n+ StaleObjects: " + domain.StaleObjectsScore
						+ "\r\n+ Privileged groups: " + domain.PrivilegiedGroupScore
						+ "\r\n+ Trust: " + domain.TrustScore
						+ "\r\n+ Anomaly: " + domain.AnomalyScore
						+ "\r\nLast Audited: " + domain.Generation.Value.ToString("u");
				}
				xlsComments.Add(new XlsComment
				{
					line = 2 + domainIndex,
					column = 1,
					text = domain.Name + sid + scores
				});
				// Skips findings whose rule id is not a column, so the cursor rests on a finding
				// that can be placed.
				while (data.Anomalies.Count > anomalyIndex && !data.Risks.Contains(data.Anomalies[anomalyIndex].RiskID))
				{
					anomalyIndex++;
				}
				for (int i = 0; i < data.Risks.Count; i++)
				{
					Cell cell = null;
					// A cell is filled only when the finding at the cursor belongs to this domain
					// and this column. Findings are sorted by domain and then RiskID, in the same
					// order as Risks, so scanning the columns left to right consumes them in turn.
					// For example, with Risks [A,B,C] and this domain's findings [A,C], column A
					// matches and the cursor moves to C; column B does not match; column C
					// matches.
					if (data.Anomalies.Count > anomalyIndex)
					{
						ExportRulesAnalysisDataAnomaly anomalie = data.Anomalies[anomalyIndex];
						if (domain.ID == anomalie.DomainID && anomalie.RiskID == data.Risks[i])
						{
							// Steps past the consumed finding and then past any that follow it
							// with unknown rule ids.
							do
							{
								anomalyIndex++;
							}
							while (data.Anomalies.Count > anomalyIndex && !data.Risks.Contains(data.Anomalies[anomalyIndex].RiskID));
							cell = this.GenerateCell(2 + domainIndex, 2 + i, anomalie.Points);
							// Severity bands: 0 gives information, 1 to 10 warning, 11 to 30 high,
							// above 30 critical. For example, 15 points gives high.
							if (anomalie.Points == 0)
							{
								cell.StyleIndex = (uint)ExcelStyle.InformationScore;
							}
							else if (anomalie.Points <= 10)
							{
								cell.StyleIndex = (uint)ExcelStyle.WarningScore;
							}
							else if (anomalie.Points <= 30)
							{
								cell.StyleIndex = (uint)ExcelStyle.HighScore;
							}
							else
							{
								cell.StyleIndex = (uint)ExcelStyle.CriticalScore;
							}
							xlsComments.Add(new XlsComment
							{
								line = 2 + domainIndex,
								column = 2 + i,
								text = "Domain: " + domain.Name + "\r\nRiskId: " + anomalie.RiskID + "\r\nPoints: " + anomalie.Points + "\r\nRationale: " + anomalie.Rationale
							});
						}
					}
					// Columns without a finding get an empty cell. It is styled as no-data only
					// for domains without data, and otherwise left unstyled.
					if (cell == null)
					{
						cell = this.GenerateCell(2 + domainIndex, 2 + i, null);
						if (!domain.HasData)
						{
							cell.StyleIndex = (uint)ExcelStyle.NoScoreData;
						}
					}
					domainRow.Append(cell);
				}
				domainIndex++;
				sheetData.Append(domainRow);
			}
			// With no domains, a placeholder row keeps the sheet from holding only headers.
			if (data.DomainNames.Count == 0)
			{
				sheetData.Append(this.GenerateRow(2, new List<object>
				{
					"no data"
				}));
			}
			worksheet.Append(sheetData);
			foreach (XlsComment comment in xlsComments)
			{
				commentList.Append(this.GenerateComment(comment));
			}
			comments.Append(authors);
			comments.Append(commentList);
			worksheetCommentsPart.Comments = comments;
			// Notes are displayed through shapes in the legacy drawing, so the same list feeds
			// both the comments part and the VML part.
			this.GenerateVmlDrawingPart1Content(vmlDrawingPart, xlsComments);
			LegacyDrawing legacyDrawing = new LegacyDrawing
			{
				Id = "rId1"
			};
			worksheet.Append(legacyDrawing);
			worksheetPart.Worksheet = worksheet;
		}

		private Comment GenerateComment(XlsComment comment)
		{
			// AuthorId 0 points at the single author added in GenerateSheet.
			Comment note = new Comment
			{
				Reference = ExcelFileGenerator.GetCellId(comment.line, comment.column),
				AuthorId = 0U
			};
			CommentText commentText = new CommentText();
			// The note body is two runs with the same font settings: a bold "PingCastle:" heading,
			// then plain text.
			Run headingRun = new Run();
			RunProperties headingProperties = new RunProperties();
			Bold bold = new Bold();
			FontSize headingFontSize = new FontSize
			{
				Val = 9.0
			};
			Color headingColor = new Color
			{
				Indexed = 81U
			};
			RunFont headingFont = new RunFont
			{
				Val = "Tahoma"
			};
			RunPropertyCharSet headingCharSet = new RunPropertyCharSet
			{
				Val = 1
			};
			headingProperties.Append(bold);
			headingProperties.Append(headingFontSize);
			headingProperties.Append(headingColor);
			headingProperties.Append(headingFont);
			headingProperties.Append(headingCharSet);
			Text headingText = new Text();
			headingText.Text = "PingCastle:";
			headingRun.Append(headingProperties);
			headingRun.Append(headingText);
			Run textRun = new Run();
			RunProperties textProperties = new RunProperties();
			FontSize textFontSize = new FontSize
			{
				Val = 9.0
			};
			Color textColor = new Color
			{
				Indexed = 81U
			};
			RunFont textFont = new RunFont
			{
				Val = "Tahoma"
			};
			RunPropertyCharSet textCharSet = new RunPropertyCharSet
			{
				Val = 1
			};
			textProperties.Append(textFontSize);
			textProperties.Append(textColor);
			textProperties.Append(textFont);
			textProperties.Append(textCharSet);
			// Preserve keeps the leading newline, so the body starts on the line below the
			// heading.
			Text text = new Text
			{
				Space = SpaceProcessingModeValues.Preserve
			};
			text.Text = "\n" + comment.text;
			textRun.Append(textProperties);
			textRun.Append(text);
			commentText.Append(headingRun);
			commentText.Append(textRun);
			note.Append(commentText);
			return note;
		}

		private void GenerateVmlDrawingPart1Content(VmlDrawingPart vmlDrawingPart1, List<XlsComment> comments)
		{
			// The note text comes from the comments part; these shapes carry only placement and
			// visibility.
			XmlTextWriter xmlTextWriter = new XmlTextWriter(vmlDrawingPart1.GetStream(FileMode.Create), Encoding.UTF8);
			// Declares the VML, Office and Excel namespaces and the note shape type that every
			// shape below references as #_x0000_t202.
			xmlTextWriter.WriteRaw("<xml xmlns:v=\"urn:schemas-microsoft-com:vml\" xmlns:o=\"urn:schemas-microsoft-com:office:office\" xmlns:x=\"urn:schemas-microsoft-com:office:excel\">\r\n  <o:shapelayout v:ext=\"edit\">\r\n    <o:idmap v:ext=\"edit\" data=\"1\"/>\r\n  </o:shapelayout>\r\n  <v:shapetype id=\"_x0000_t202\" coordsize=\"21600,21600\" o:spt=\"202\"\r\n  path=\"m,l,21600r21600,l21600,xe\">\r\n    <v:stroke joinstyle=\"miter\"/>\r\n    <v:path gradientshapeok=\"t\" o:connecttype=\"rect\"/>\r\n  </v:shapetype>\r\n  \r\n");
			foreach (XlsComment comment in comments)
			{
				xmlTextWriter.WriteRaw("<v:shape id=\""
					+ Guid.NewGuid().ToString().Replace("-", "")
					+ "\" type=\"#_x0000_t202\" style='position:absolute;\r\n  margin-left:195pt;margin-top:620.25pt;width:108pt;height:59.25pt;z-index:1;\r\n  visibility:hidden' fillcolor=\"#ffffe1\" o:insetmode=\"auto\">\r\n    <v:fill color2=\"#ffffe1\"/>\r\n    <v:shadow on=\"t\" color=\"black\" obscured=\"t\"/>\r\n    <v:path o:connecttype=\"none\"/>\r\n    <v:textbox style='mso-direction-alt:auto'>\r\n      <div style='text-align:left'></div>\r\n    </v:textbox>\r\n    <x:ClientData ObjectType=\"Note\">\r\n      <x:MoveWithCells/>\r\n      <x:SizeWithCells/>\r\n      <x:Anchor>\r\n        "
					+ GetAnchorCoordinatesForVMLCommentShape(comment)
					+ "\r\n      </x:Anchor>\r\n      <x:AutoFill>False</x:AutoFill>\r\n      <x:Row>"
					+ (comment.line - 1)
					+ "</x:Row>\r\n      <x:Column>"
					+ (comment.column - 1)
					+ "</x:Column>\r\n    </x:ClientData>\r\n  </v:shape>\r\n");
			}
			xmlTextWriter.WriteRaw("</xml>");
			xmlTextWriter.Flush();
			xmlTextWriter.Close();
		}

		private static string GetAnchorCoordinatesForVMLCommentShape(XlsComment comment)
		{
			int line = comment.line;
			int column = comment.column;
			int[] anchor = new int[8];
			int row = line - 1;
			anchor[0] = column + 1;
			anchor[1] = 15;
			anchor[2] = row;
			anchor[4] = column + 12;
			anchor[5] = 15;
			anchor[6] = row + 7;
			// For the header row the offsets are top 2 and bottom 16; every other row uses top 10
			// and bottom 4.
			if (row == 0)
			{
				anchor[3] = 2;
				anchor[7] = 16;
			}
			else
			{
				anchor[3] = 10;
				anchor[7] = 4;
			}
			return string.Join(",", anchor);
		}

		/// <summary>
		/// Holds one note's 1-based sheet position and its text.
		/// </summary>
		private class XlsComment
		{
			public int line { get; set; }

			public int column { get; set; }

			public string text { get; set; }
		}
	}
}
