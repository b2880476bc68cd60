using System;
using System.Collections.Generic;
using org.apache.pdfbox.pdmodel;
using org.apache.pdfbox.text;

namespace TalmeVio
{
    /// <summary>
    /// Finds a keyword in a document, page by page: KeywordPositionList holds the hits of every page
    /// searched so far (the page given at construction and each page set since), each page once, in
    /// the order the pages were searched and on a page in reading order.
    /// </summary>
    class PDFKeyWordSearch
    {
        private readonly PDDocument m_doc;
        private readonly string m_keyword;
        private int m_pageNumber;
        private readonly HashSet<int> m_searchedPages = new HashSet<int>();
        private readonly List<PdfPosition> m_positions = new List<PdfPosition>();

        public PDFKeyWordSearch(PDDocument doc, java.lang.StringBuilder keyword, int pageNumber)
        {
            m_doc = doc;
            m_keyword = keyword.ToString();
            m_pageNumber = pageNumber;
        }

        /// <summary>The page (from 1) that KeywordPositionList searches next.</summary>
        public void SetPageNumber(int page)
        {
            m_pageNumber = page;
        }

        public IList<PdfPosition> KeywordPositionList
        {
            get
            {
                if (m_searchedPages.Add(m_pageNumber))
                    SearchPage(m_pageNumber);
                return m_positions;
            }
        }

        private void SearchPage(int page)
        {
            if (string.IsNullOrEmpty(m_keyword) || page < 1 || page > m_doc.getNumberOfPages())
                return;
            var stripper = new Stripper(this);
            stripper.setStartPage(page);
            stripper.setEndPage(page);
            stripper.getText(m_doc);
        }

        // Every place in a line where the keyword starts, at its first character.
        private class Stripper : PDFTextStripper
        {
            private readonly PDFKeyWordSearch m_search;

            public Stripper(PDFKeyWordSearch search) { m_search = search; }

            protected override void writeString(string text, java.util.List textPositions)
            {
                string keyword = m_search.m_keyword;
                for (int i = text.IndexOf(keyword, StringComparison.Ordinal); i >= 0; i = text.IndexOf(keyword, i + keyword.Length, StringComparison.Ordinal))
                {
                    var first = (TextPosition)textPositions.get(i);
                    m_search.m_positions.Add(new PdfPosition { PageNum = getCurrentPageNo(), X = first.getXDirAdj(), Y = first.getYDirAdj() });
                }
            }
        }
    }
}
