// Stand-in for PDFBox's PDFTextStripper and TextPosition: the characters of each page with their positions, read by PdfPig.
using System;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace org.apache.pdfbox.text
{
    // One character: X from the left and Y (its baseline) from the top of the page, in points.
    public class TextPosition
    {
        private readonly float x, y;
        internal TextPosition(float x, float y) { this.x = x; this.y = y; }
        public float getXDirAdj() => x;
        public float getYDirAdj() => y;
    }

    public class PDFTextStripper
    {
        private int startPage = 1, endPage = int.MaxValue, currentPage;

        public void setStartPage(int page) => startPage = page;
        public void setEndPage(int page) => endPage = page;
        protected int getCurrentPageNo() => currentPage;

        // Hands every line of the pages in range to writeString, in content order, and returns the text.
        public string getText(pdmodel.PDDocument doc)
        {
            var text = new System.Text.StringBuilder();
            using (PdfDocument pig = PdfDocument.Open(doc.Bytes, new ParsingOptions { Password = doc.Password ?? "" }))
            {
                for (currentPage = Math.Max(startPage, 1); currentPage <= Math.Min(endPage, pig.NumberOfPages); currentPage++)
                {
                    Page page = pig.GetPage(currentPage);
                    var line = new System.Text.StringBuilder();
                    var positions = new java.util.ArrayList();
                    double baseline = double.NaN;
                    foreach (Letter l in page.Letters)
                    {
                        if (!double.IsNaN(baseline) && Math.Abs(l.StartBaseLine.Y - baseline) > 1)
                            Flush(text, line, ref positions);
                        baseline = l.StartBaseLine.Y;
                        line.Append(l.Value);
                        foreach (char c in l.Value)
                            positions.add(new TextPosition((float)l.StartBaseLine.X, (float)(page.Height - l.StartBaseLine.Y)));
                    }
                    Flush(text, line, ref positions);
                }
            }
            return text.ToString();
        }

        private void Flush(System.Text.StringBuilder text, System.Text.StringBuilder line, ref java.util.ArrayList positions)
        {
            if (line.Length == 0) return;
            writeString(line.ToString(), positions);
            text.Append(line).Append('\n');
            line.Clear();
            positions = new java.util.ArrayList();
        }

        protected virtual void writeString(string text, java.util.List textPositions) { }
    }
}
