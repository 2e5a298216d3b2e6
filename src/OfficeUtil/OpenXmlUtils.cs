using System.IO;
using System.Linq;
using DocumentFormat.OpenXml.Drawing.Charts;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;

namespace JalleRio.OfficeUtil
{
    public static class OpenXmlUtils
    {
        /// <summary>
        /// Copies a slide into a new part of the same presentation, with its layout link, its notes
        /// and its charts, each chart with its own copy of the embedded workbook. The copy is not
        /// in the slide list until AppendSlide is called.
        /// </summary>
        public static SlidePart CloneSlide(SlidePart slide)
        {
            PresentationPart presentationPart = ((PresentationDocument)slide.OpenXmlPackage).PresentationPart;
            SlidePart newSlide = presentationPart.AddNewPart<SlidePart>();
            newSlide.Slide = (Slide)slide.Slide.CloneNode(true);
            newSlide.AddPart(slide.SlideLayoutPart, slide.GetIdOfPart(slide.SlideLayoutPart));
            foreach (ChartPart chart in slide.ChartParts)
            {
                ChartPart newChart = newSlide.AddNewPart<ChartPart>(slide.GetIdOfPart(chart));
                newChart.ChartSpace = (ChartSpace)chart.ChartSpace.CloneNode(true);
                if (chart.EmbeddedPackagePart != null)
                {
                    EmbeddedPackagePart newPackage = newChart.AddEmbeddedPackagePart(chart.EmbeddedPackagePart.ContentType);
                    using (Stream data = chart.EmbeddedPackagePart.GetStream(FileMode.Open, FileAccess.Read))
                    {
                        newPackage.FeedData(data);
                    }
                    // The chart refers to its workbook by relationship id, so the copy keeps it.
                    newChart.ChangeIdOfPart(newPackage, chart.GetIdOfPart(chart.EmbeddedPackagePart));
                }
            }
            if (slide.NotesSlidePart != null)
            {
                NotesSlidePart newNotes = newSlide.AddNewPart<NotesSlidePart>(slide.GetIdOfPart(slide.NotesSlidePart));
                newNotes.NotesSlide = (NotesSlide)slide.NotesSlidePart.NotesSlide.CloneNode(true);
                newNotes.AddPart(newSlide, slide.NotesSlidePart.GetIdOfPart(slide));
                if (slide.NotesSlidePart.NotesMasterPart != null)
                {
                    newNotes.AddPart(slide.NotesSlidePart.NotesMasterPart, slide.NotesSlidePart.GetIdOfPart(slide.NotesSlidePart.NotesMasterPart));
                }
            }
            return newSlide;
        }

        /// <summary>
        /// Puts the slide at the end of the deck.
        /// </summary>
        public static void AppendSlide(PresentationPart presentationPart, SlidePart slide)
        {
            SlideIdList slideIdList = presentationPart.Presentation.SlideIdList;
            uint maxId = slideIdList.Elements<SlideId>().Max(s => s.Id.Value);
            slideIdList.Append(new SlideId { Id = maxId + 1, RelationshipId = presentationPart.GetIdOfPart(slide) });
        }
    }
}
