namespace TalmeVio
{
    /// <summary>
    /// Where a keyword was found: its page (from 1) and the start of its first character, X from the
    /// left and Y (the baseline) from the top of the page, in points.
    /// </summary>
    public class PdfPosition
    {
        public int PageNum;
        public float X;
        public float Y;
    }
}
