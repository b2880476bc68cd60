// Stand-in for PDFBox's org.apache.pdfbox.io.IOUtils: only closeQuietly, which the signing code calls.
using java.io;

namespace org.apache.pdfbox.io
{
    public static class IOUtils
    {
        public static void closeQuietly(Closeable c)
        {
            try { c?.close(); } catch (System.Exception) { }
        }
    }
}
