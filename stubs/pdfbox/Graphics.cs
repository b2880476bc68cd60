// Stand-in for PDFBox's graphics: form and image XObjects, TrueType (Type0) fonts, and the content-stream writer.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using iTextSharp.text.pdf;
using java.io;
using org.apache.pdfbox.cos;
using org.apache.pdfbox.pdmodel;
using org.apache.pdfbox.pdmodel.common;
using org.apache.pdfbox.pdmodel.font;
using org.apache.pdfbox.pdmodel.graphics;
using org.apache.pdfbox.pdmodel.graphics.form;
using org.apache.pdfbox.pdmodel.graphics.image;
using org.apache.pdfbox.pdmodel.graphics.state;
using org.apache.pdfbox.pdmodel.interactive.annotation;

namespace javax.imageio
{
    public static class ImageIO
    {
        /// <summary>
        /// The argument is ignored here, while ImageIO uses it to turn disk caching on or off for
        /// its image streams.
        /// </summary>
        public static void setUseCache(bool useCache) { }
        public static java.awt.image.BufferedImage read(InputStream input) => new java.awt.image.BufferedImage(input.readAll());
        // Writes the image in the named format (png, jpg, bmp, gif).
        public static bool write(java.awt.image.RenderedImage im, string formatName, OutputStream output)
        {
            var img = (java.awt.image.BufferedImage)im;
            byte[] bytes;
            using (var bmp = new System.Drawing.Bitmap(new System.IO.MemoryStream(img.encoded)))
            using (var ms = new System.IO.MemoryStream())
            {
                // ImageIO returns false when it has no writer for the format name, but this stub
                // writes any other format name as PNG and always returns true.
                switch (formatName.ToLowerInvariant())
                {
                    case "jpg": case "jpeg": bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg); break;
                    case "bmp": bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Bmp); break;
                    case "gif": bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Gif); break;
                    default: bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png); break;
                }
                bytes = ms.ToArray();
            }
            output.write(bytes, 0, bytes.Length);
            return true;
        }
    }
}

namespace org.apache.pdfbox.util
{
    public class Matrix
    {
        internal readonly float[] m;
        private Matrix(params float[] m) { this.m = m; }
        public static Matrix getScaleInstance(float sx, float sy) => new Matrix(sx, 0, 0, sy, 0, 0);
        public static Matrix getTranslateInstance(float tx, float ty) => new Matrix(1, 0, 0, 1, tx, ty);
    }
}

namespace org.apache.pdfbox.pdmodel.graphics
{
    public abstract class PDXObject : COSObjectable
    {
        internal readonly COSStream stream;
        internal PDXObject(COSStream stream) { this.stream = stream; }
        COSBase COSObjectable.getCOSObject() => stream;
        public COSStream getCOSObject() => stream;
    }
}

namespace org.apache.pdfbox.pdmodel.graphics.form
{
    public class PDFormXObject : PDXObject
    {
        public PDFormXObject(PDDocument doc) : this(new PDStream(doc)) { }
        // A form XObject already in a document, taken as it is.
        internal PDFormXObject(COSStream existing) : base(existing) { }
        public PDFormXObject(PDStream stream) : base(stream.stream)
        {
            this.stream.Put(PdfName.TYPE, PdfName.Xobject);
            this.stream.Put(PdfName.Subtype, PdfName.Form);
        }
        public PDResources getResources()
        {
            // When the form has no /Resources entry, this stub creates an empty one and stores it,
            // while PDFBox's getResources returns null.
            if (!(stream.getDictionaryObject("Resources") is COSDictionary res))
            {
                var r = new PDResources();
                setResources(r);
                return r;
            }
            return new PDResources(res);
        }
        public void setResources(PDResources resources) => stream.setItem("Resources", resources.getCOSObject());
        public void setBBox(PDRectangle bbox) => stream.Put(PdfName.Bbox, bbox.ToArray());
        public void setFormType(int formType) => stream.setInt(COSName.getPDFName("FormType"), formType);
        public void setMatrix(java.awt.geom.AffineTransform transform) => stream.Put(PdfName.Matrix, new PdfArray(transform.toArray()));
    }
}

namespace org.apache.pdfbox.pdmodel.graphics.image
{
    public class PDImageXObject : PDXObject
    {
        internal readonly int width, height;
        private readonly byte[] encoded;

        private PDImageXObject(COSStream stream, int width, int height, byte[] encoded) : base(stream)
        {
            this.width = width; this.height = height; this.encoded = encoded;
        }

        // An RGB image XObject, Flate-compressed, with the alpha channel as its /SMask where there is one.
        internal static PDImageXObject FromBytes(byte[] bytes)
        {
            using (var bmp = new System.Drawing.Bitmap(new System.IO.MemoryStream(bytes)))
            {
                int w = bmp.Width, h = bmp.Height;
                var data = bmp.LockBits(new System.Drawing.Rectangle(0, 0, w, h), System.Drawing.Imaging.ImageLockMode.ReadOnly,
                    System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                var argb = new byte[data.Stride * h];
                System.Runtime.InteropServices.Marshal.Copy(data.Scan0, argb, 0, argb.Length);
                bmp.UnlockBits(data);
                var rgb = new byte[w * h * 3];
                var alpha = new byte[w * h];
                bool hasAlpha = false;
                for (int row = 0; row < h; row++)
                    for (int col = 0; col < w; col++)
                    {
                        int s = row * data.Stride + col * 4, p = row * w + col;
                        rgb[p * 3] = argb[s + 2]; rgb[p * 3 + 1] = argb[s + 1]; rgb[p * 3 + 2] = argb[s];
                        alpha[p] = argb[s + 3];
                        if (alpha[p] != 255) hasAlpha = true;
                    }
                COSStream img = Raster(w, h, rgb, PdfName.Devicergb);
                if (hasAlpha) img.Put(PdfName.Smask, Raster(w, h, alpha, PdfName.Devicegray).Stored);
                return new PDImageXObject(img, w, h, bytes);
            }
        }

        private static COSStream Raster(int w, int h, byte[] samples, PdfName colorSpace)
        {
            var s = new COSStream();
            s.Put(PdfName.TYPE, PdfName.Xobject);
            s.Put(PdfName.Subtype, PdfName.Image);
            s.Put(PdfName.Width, new PdfNumber(w));
            s.Put(PdfName.Height, new PdfNumber(h));
            s.Put(PdfName.Colorspace, colorSpace);
            s.Put(PdfName.Bitspercomponent, new PdfNumber(8));
            ((NewStream)s.o).SetEncoded(Zlib.Compress(samples), PdfName.Flatedecode);
            return s;
        }

        /// <summary>
        /// The document and name are ignored, and every picture is re-encoded as Flate-compressed
        /// RGB, while PDFBox's createFromByteArray keeps JPEG data as DCTDecode.
        /// </summary>
        public static PDImageXObject createFromByteArray(PDDocument document, byte[] byteArray, string name) => FromBytes(byteArray);

        internal PDImageXObject(COSStream existing) : this(existing, 0, 0, null) { }

        public java.awt.image.BufferedImage getImage() => new java.awt.image.BufferedImage(encoded ?? Decode());

        private static byte[] Samples(PdfStream s) => s is PrStream pr ? PdfReader.GetStreamBytes(pr) : ((NewStream)s).Plain();

        // The picture of an image XObject read from a file or made here, as PNG (JPEG data as it is).
        private byte[] Decode()
        {
            var pr = (PdfStream)stream.o;
            if (PdfName.Dctdecode.Equals(pr.Get(PdfName.Filter)) && pr is PrStream raw) return PdfReader.GetStreamBytesRaw(raw);
            byte[] samples = Samples(pr);
            int w = ((PdfNumber)PdfReader.GetPdfObject(pr.Get(PdfName.Width))).IntValue;
            int h = ((PdfNumber)PdfReader.GetPdfObject(pr.Get(PdfName.Height))).IntValue;
            int n = samples.Length / (w * h);
            byte[] alpha = null;
            if (PdfReader.GetPdfObject(pr.Get(PdfName.Smask)) is PdfStream sm) alpha = Samples(sm);
            using (var bmp = new System.Drawing.Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            {
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        int p = y * w + x;
                        int a = alpha != null && p < alpha.Length ? alpha[p] : 255;
                        bmp.SetPixel(x, y, n >= 3
                            ? System.Drawing.Color.FromArgb(a, samples[p * n], samples[p * n + 1], samples[p * n + 2])
                            : System.Drawing.Color.FromArgb(a, samples[p * n], samples[p * n], samples[p * n]));
                    }
                var ms = new System.IO.MemoryStream();
                bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                return ms.ToArray();
            }
        }
    }

    public static class LosslessFactory
    {
        public static PDImageXObject createFromImage(PDDocument document, java.awt.image.BufferedImage image) => PDImageXObject.FromBytes(image.encoded);
    }
}

namespace org.apache.pdfbox.pdmodel.font
{
    public abstract class PDFont : COSObjectable
    {
        internal abstract COSDictionary Dict { get; }
        public COSBase getCOSObject() => Dict;
        public abstract PDFontDescriptor getFontDescriptor();
        // Width of text in 1/1000 of the font size.
        public abstract float getStringWidth(string text);
        internal abstract string Encode(string text);
    }

    public class PDFontDescriptor
    {
        private readonly float ascent, capHeight, xHeight;
        private readonly PDRectangle bbox;
        internal PDFontDescriptor(float ascent, float capHeight, float xHeight, PDRectangle bbox)
        {
            this.ascent = ascent; this.capHeight = capHeight; this.xHeight = xHeight; this.bbox = bbox;
        }
        public float getAscent() => ascent;
        public float getCapHeight() => capHeight;
        public float getXHeight() => xHeight;
        public PDRectangle getFontBoundingBox() => bbox;
    }

    // A TrueType font embedded whole as a CIDFontType2 with Identity-H encoding (text is written as glyph ids).
    public class PDType0Font : PDFont
    {
        private readonly BaseFont font;
        private readonly COSDictionary dict;
        private readonly COSArray widths = new COSArray();
        private readonly HashSet<int> usedGlyphs = new HashSet<int>();
        // As PDFBox writes it: a ToUnicode CMap of the glyphs shown, so that text can be extracted again.
        private readonly COSStream toUnicode = new COSStream();
        private readonly SortedDictionary<int, char> unicodes = new SortedDictionary<int, char>();

        private PDType0Font(byte[] ttf)
        {
            font = BaseFont.CreateFont("font.ttf", BaseFont.IDENTITY_H, BaseFont.NOT_EMBEDDED, false, ttf, null);
            var fd = new COSDictionary();
            fd.Put(PdfName.TYPE, PdfName.Fontdescriptor);
            fd.Put(PdfName.Fontname, new PdfName("EmbeddedFont"));
            fd.Put(PdfName.Flags, new PdfNumber(32));
            fd.Put(PdfName.Fontbbox, new PdfArray(new[] { Param(BaseFont.BBOXLLX), Param(BaseFont.BBOXLLY), Param(BaseFont.BBOXURX), Param(BaseFont.BBOXURY) }));
            fd.Put(PdfName.Ascent, new PdfNumber(Param(BaseFont.ASCENT)));
            fd.Put(PdfName.Descent, new PdfNumber(Param(BaseFont.DESCENT)));
            fd.Put(PdfName.Capheight, new PdfNumber(Param(BaseFont.CAPHEIGHT)));
            fd.Put(PdfName.Italicangle, new PdfNumber(0));
            fd.Put(PdfName.Stemv, new PdfNumber(80));
            var file = new COSStream();
            file.Put(new PdfName("Length1"), new PdfNumber(ttf.Length));
            ((NewStream)file.o).SetEncoded(Zlib.Compress(ttf), PdfName.Flatedecode);
            fd.Put(PdfName.Fontfile2, file.Stored);
            var cid = new COSDictionary();
            cid.Put(PdfName.TYPE, PdfName.Font);
            cid.Put(PdfName.Subtype, PdfName.Cidfonttype2);
            cid.Put(PdfName.Basefont, new PdfName("EmbeddedFont"));
            var info = new PdfDictionary();
            info.Put(PdfName.Registry, new PdfString("Adobe"));
            info.Put(PdfName.Ordering, new PdfString("Identity"));
            info.Put(PdfName.Supplement, new PdfNumber(0));
            cid.Put(PdfName.Cidsysteminfo, info);
            cid.setItem(COSName.getPDFName("FontDescriptor"), fd);
            cid.Put(PdfName.Cidtogidmap, PdfName.Identity);
            cid.Put(PdfName.W, widths.o);
            dict = new COSDictionary();
            dict.Put(PdfName.TYPE, PdfName.Font);
            dict.Put(PdfName.Subtype, PdfName.Type0);
            dict.Put(PdfName.Basefont, new PdfName("EmbeddedFont"));
            dict.Put(PdfName.Encoding, new PdfName("Identity-H"));
            var descendants = new COSArray();
            descendants.add(cid);
            dict.setItem("DescendantFonts", descendants);
            dict.setItem("ToUnicode", toUnicode);
        }

        private byte[] ToUnicodeCMap()
        {
            var sb = new StringBuilder("/CIDInit /ProcSet findresource begin 12 dict begin begincmap /CMapName /Adobe-Identity-UCS def /CMapType 2 def\n"
                + "1 begincodespacerange <0000> <FFFF> endcodespacerange\n");
            foreach (var chunk in unicodes.Select((u, i) => new { u, i }).GroupBy(x => x.i / 100))
            {
                sb.Append(chunk.Count()).Append(" beginbfchar\n");
                foreach (var x in chunk) sb.Append('<').Append(x.u.Key.ToString("X4")).Append("> <").Append(((int)x.u.Value).ToString("X4")).Append(">\n");
                sb.Append("endbfchar\n");
            }
            return Encoding.ASCII.GetBytes(sb.Append("endcmap CMapName currentdict /CMap defineresource pop end end\n").ToString());
        }

        private float Param(int key) => font.GetFontDescriptor(key, 1000);

        /// <summary>
        /// PDFBox's load(document, file) embeds only a subset of the font by default, while this
        /// stub embeds the whole file and does not register the font with the document.
        /// </summary>
        public static PDType0Font load(PDDocument doc, File file) => new PDType0Font(System.IO.File.ReadAllBytes(file.path));

        internal override COSDictionary Dict => dict;

        public override PDFontDescriptor getFontDescriptor()
        {
            var bbox = new PDRectangle();
            bbox.setLowerLeftX(Param(BaseFont.BBOXLLX)); bbox.setLowerLeftY(Param(BaseFont.BBOXLLY));
            bbox.setUpperRightX(Param(BaseFont.BBOXURX)); bbox.setUpperRightY(Param(BaseFont.BBOXURY));
            return new PDFontDescriptor(Param(BaseFont.ASCENT), Param(BaseFont.CAPHEIGHT), (font.GetCharBBox('x') ?? new int[4])[3], bbox);
        }

        public override float getStringWidth(string text) => font.GetWidth(text);

        internal override string Encode(string text)
        {
            var sb = new StringBuilder("<");
            foreach (char c in text)
            {
                // The glyph id and width from the font's cmap (the font class is internal to iTextSharp).
                var m = (int[])font.GetType().GetMethod("GetMetricsTt").Invoke(font, new object[] { (int)c });
                int gid = m == null ? 0 : m[0];
                if (usedGlyphs.Add(gid))
                {
                    unicodes[gid] = c;
                    ((NewStream)toUnicode.o).Set(ToUnicodeCMap());
                    widths.Array.Add(new PdfNumber(gid));
                    widths.Array.Add(new PdfArray(new[] { (float)font.GetWidth(c) }));
                }
                sb.Append(gid.ToString("X4"));
            }
            return sb.Append('>').ToString();
        }
    }
}

namespace org.apache.pdfbox.pdmodel
{
    // Writes content operators into a page's contents (a new stream added to them) or into an appearance stream.
    public class PDPageContentStream : Closeable
    {
        private readonly StringBuilder ops = new StringBuilder();
        private readonly PDResources resources;
        private readonly COSStream target;
        private readonly PDPage page;
        private readonly bool append, resetContext;
        private PDFont font;

        /// <summary>
        /// The compress flag is ignored here and the operators are always stored uncompressed,
        /// while PDFBox Flate-compresses them when the flag is true.
        /// </summary>
        public PDPageContentStream(PDDocument document, PDPage sourcePage, bool appendContent, bool compress, bool resetContext)
        {
            page = sourcePage;
            append = appendContent;
            this.resetContext = resetContext;
            resources = sourcePage.Resources();
            target = new COSStream();
        }

        public PDPageContentStream(PDDocument doc, PDAppearanceStream appearance)
        {
            resources = appearance.getResources();
            target = appearance.getCOSObject();
        }

        private static string N(double v) => ((float)v).ToString("0.####", CultureInfo.InvariantCulture);
        private void Op(string s) => ops.Append(s).Append('\n');

        /// <summary>
        /// This stub does not check for nested or unmatched text objects, while PDFBox throws when
        /// beginText is called inside an open text object or endText is called outside one.
        /// </summary>
        public void beginText() => Op("BT");
        public void endText() => Op("ET");
        public void saveGraphicsState() => Op("q");
        public void restoreGraphicsState() => Op("Q");
        public void newLineAtOffset(float tx, float ty) => Op(N(tx) + " " + N(ty) + " Td");
        public void setTextMatrix(util.Matrix m) => Op(string.Join(" ", Array.ConvertAll(m.m, v => N(v))) + " Tm");
        public void transform(util.Matrix m) => Op(string.Join(" ", Array.ConvertAll(m.m, v => N(v))) + " cm");
        public void setNonStrokingColor(java.awt.Color c) => Op(N(c.r / 255.0) + " " + N(c.g / 255.0) + " " + N(c.b / 255.0) + " rg");

        public void setFont(PDFont font, float fontSize)
        {
            this.font = font;
            Op(resources.add(font).Name.ToString() + " " + N(fontSize) + " Tf");
        }

        public void showText(string text) => Op(font.Encode(text) + " Tj");

        public void setGraphicsStateParameters(PDExtendedGraphicsState state) => Op(resources.add(state).Name.ToString() + " gs");

        public void drawImage(PDImageXObject image, float x, float y) => drawImage(image, x, y, image.width, image.height);

        public void drawImage(PDImageXObject image, float x, float y, float width, float height) =>
            Op("q " + N(width) + " 0 0 " + N(height) + " " + N(x) + " " + N(y) + " cm " + resources.add(image, "Im").Name + " Do Q");

        public void drawXObject(PDXObject xobject, java.awt.geom.AffineTransform t) =>
            Op("q " + string.Join(" ", Array.ConvertAll(t.toArray(), v => N(v))) + " cm " +
               resources.add(xobject, xobject is PDImageXObject ? "Im" : "Form").Name + " Do Q");

        public void close()
        {
            byte[] body = Encoding.ASCII.GetBytes(ops.ToString());
            if (page == null)
            {
                target.SetData(body);
                return;
            }
            target.SetData(body);
            COSDictionary pd = page.getCOSObject();
            var contents = new COSArray();
            COSBase old = pd.getDictionaryObject("Contents");
            var olds = new List<COSBase>();
            if (old is COSArray oa) for (int i = 0; i < oa.size(); i++) olds.Add(oa.getObject(i));
            else if (old != null) olds.Add(old);
            if (append && resetContext && olds.Count > 0)
            {
                var open = new COSStream();
                open.SetData(Encoding.ASCII.GetBytes("q\n"));
                contents.add(open);
                foreach (COSBase s in olds) contents.add(s);
                var shut = new COSStream();
                shut.SetData(Encoding.ASCII.GetBytes("Q\n"));
                contents.add(shut);
            }
            else if (append) foreach (COSBase s in olds) contents.add(s);
            contents.add(target);
            // When appendContent is false PDFBox overwrites the page's existing contents, but this
            // stub keeps them and puts the new stream in front of them.
            if (!append) foreach (COSBase s in olds) contents.add(s);
            pd.setItem("Contents", contents);
        }
    }
}
