using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace TalmeVio
{
    /// <summary>
    /// Draws text on a transparent picture (the signer's name as a seal image).
    /// </summary>
    class GraphicsUtil
    {
        /// <summary>
        /// The text in black, fontSize points, centred on a transparent width x height picture,
        /// encoded as PNG (format is "png", the only format the callers ask for). Null when the
        /// picture can't be made.
        /// </summary>
        public byte[] CompoundTransparentImage(string text, int fontSize, string format, int width, int height)
        {
            if (width <= 0 || height <= 0)
            {
                return null;
            }
            using (Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb))
            {
                using (Graphics g = Graphics.FromImage(bitmap))
                using (Font font = new Font(FontFamily.GenericSansSerif, fontSize, GraphicsUnit.Point))
                using (StringFormat layout = new StringFormat())
                {
                    g.Clear(Color.Transparent);
                    g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                    layout.Alignment = StringAlignment.Center;
                    layout.LineAlignment = StringAlignment.Center;
                    g.DrawString(text ?? "", font, Brushes.Black, new RectangleF(0, 0, width, height), layout);
                }
                using (MemoryStream ms = new MemoryStream())
                {
                    bitmap.Save(ms, ImageFormat.Png);
                    return ms.ToArray();
                }
            }
        }
    }
}
