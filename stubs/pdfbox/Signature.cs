// Stand-in for PDFBox's signature classes: the signature dictionary, options, and the visible-signature template.
using System;
using System.Globalization;
using iTextSharp.text.pdf;
using java.io;
using org.apache.pdfbox.cos;
using org.apache.pdfbox.pdmodel;
using org.apache.pdfbox.pdmodel.common;
using org.apache.pdfbox.pdmodel.graphics.form;
using org.apache.pdfbox.pdmodel.graphics.image;
using org.apache.pdfbox.pdmodel.interactive.annotation;
using org.apache.pdfbox.pdmodel.interactive.form;

namespace org.apache.pdfbox.pdmodel.interactive.digitalsignature
{
    public interface SignatureInterface
    {
        byte[] sign(InputStream content);
    }

    public interface ExternalSigningSupport
    {
        InputStream getContent();
        void setSignature(byte[] signature);
    }

    public class PDPropBuildDataDict : COSObjectable
    {
        private readonly COSDictionary dict;
        public PDPropBuildDataDict(COSDictionary dict) { this.dict = dict; dict.setDirect(true); }
        public COSBase getCOSObject() => dict;
        public void setName(string name) => dict.setName("Name", name);
    }

    public class PDPropBuild : COSObjectable
    {
        private readonly COSDictionary dict = new COSDictionary();
        public PDPropBuild() { dict.setDirect(true); }
        public COSBase getCOSObject() => dict;
        public void setPDPropBuildApp(PDPropBuildDataDict app) => dict.setItem(COSName.getPDFName("App"), app);
    }

    public class PDSignature : COSObjectable
    {
        public static readonly COSName FILTER_ADOBE_PPKLITE = COSName.getPDFName("Adobe.PPKLite");
        // The filter (signature handler) of the Chinese national document-verification scheme, for SM2 certificates.
        public static readonly COSName FILTER_CNCA_DocVerify = COSName.getPDFName("CNCA.DocVerify");
        public static readonly COSName SUBFILTER_ADBE_PKCS7_DETACHED = COSName.getPDFName("adbe.pkcs7.detached");

        private readonly COSDictionary dict;
        public PDSignature()
        {
            dict = new COSDictionary();
            dict.Put(PdfName.TYPE, PdfName.Sig);
        }
        internal PDSignature(COSDictionary dict) { this.dict = dict; }
        COSBase COSObjectable.getCOSObject() => dict;
        public COSDictionary getCOSObject() => dict;

        public int[] getByteRange()
        {
            if (!(dict.getDictionaryObject("ByteRange") is COSArray a)) return new int[0];
            var r = new int[a.size()];
            for (int i = 0; i < r.Length; i++) r[i] = a.getInt(i);
            return r;
        }

        public string getLocation() => dict.GetText(PdfName.Location);
        public string getName() => dict.GetText(PdfName.Name);
        public string getReason() => dict.GetText(PdfName.Reason);
        public string getSubFilter() => dict.Dict.Get(PdfName.Subfilter) is PdfName n ? PdfName.DecodeName(n.ToString()) : null;

        public java.util.Calendar getSignDate()
        {
            string m = dict.GetText(PdfName.M);
            if (m == null) return null;
            // iTextSharp's decoder gives the moment in UTC, though it marks the result local.
            DateTime t = DateTime.SpecifyKind(PdfDate.Decode(m), DateTimeKind.Utc).ToLocalTime();
            var cal = java.util.Calendar.getInstance();
            cal.time = t;
            return cal;
        }

        public void setFilter(COSName filter) => dict.setItem(COSName.getPDFName("Filter"), filter);
        public void setSubFilter(COSName subfilter) => dict.setItem(COSName.getPDFName("SubFilter"), subfilter);
        public void setLocation(string location) => dict.SetText(PdfName.Location, location);
        public void setName(string name) => dict.SetText(PdfName.Name, name);
        public void setReason(string reason) => dict.SetText(PdfName.Reason, reason);
        public void setSignDate(java.util.Calendar cal) => dict.Put(PdfName.M, new PdfDate(cal.time));
        public void setPropBuild(PDPropBuild propBuild) => dict.setItem(COSName.getPDFName("Prop_Build"), propBuild);
    }

    public class SignatureOptions : Closeable
    {
        internal int page;
        internal int preferredSize;
        internal byte[] visualSignature;
        // 0-based page of the visible signature.
        public void setPage(int pageNumber) { page = pageNumber; }
        public void setPreferredSignatureSize(int size) { preferredSize = size; }
        /// <summary>
        /// The template is only read into bytes here and parsed later when it is applied. PDFBox
        /// parses it into a document at this call, so a damaged template fails there at this point
        /// rather than at signing.
        /// </summary>
        public void setVisualSignature(InputStream template) { visualSignature = template?.readAll(); }
        /// <summary>
        /// Nothing is released here, while PDFBox's close closes the template document that
        /// setVisualSignature parsed.
        /// </summary>
        public void close() { }
    }

    // Takes /Rect and /AP of the first signature widget of a template document into a field of another document.
    internal static class Template
    {
        internal static void Apply(byte[] template, COSDictionary field, bool withRect = true)
        {
            var reader = new PdfReader(template);
            PdfDictionary form = reader.Catalog.GetAsDict(PdfName.Acroform);
            PdfArray fields = form?.GetAsArray(PdfName.Fields);
            if (fields == null || fields.Size == 0) return;
            var widget = (PdfDictionary)PdfReader.GetPdfObject(fields[0]);
            PdfArray kids = widget.GetAsArray(PdfName.Kids);
            if (kids != null && kids.Size > 0) widget = (PdfDictionary)PdfReader.GetPdfObject(kids[0]);
            var copies = new System.Collections.Generic.Dictionary<int, PdfObject>();
            foreach (PdfName key in withRect ? new[] { PdfName.Rect, PdfName.Ap } : new[] { PdfName.Ap })
            {
                PdfObject v = widget.Get(key);
                if (v != null) field.Put(key, Copy(v, copies));
            }
        }

        // The name that the template's field was given (PDVisibleSignDesigner.signatureFieldName), or null.
        internal static string FieldName(byte[] template)
        {
            PdfArray fields = new PdfReader(template).Catalog.GetAsDict(PdfName.Acroform)?.GetAsArray(PdfName.Fields);
            return fields == null || fields.Size == 0 ? null : ((PdfDictionary)PdfReader.GetPdfObject(fields[0])).GetAsString(PdfName.T)?.ToUnicodeString();
        }

        // A deep copy into new objects; indirect dictionaries and streams stay indirect (shared once).
        private static PdfObject Copy(PdfObject v, System.Collections.Generic.Dictionary<int, PdfObject> copies)
        {
            if (v is PrIndirectReference r)
            {
                if (copies.TryGetValue(r.Number, out PdfObject done)) return done;
                PdfObject target = PdfReader.GetPdfObject(r);
                if (target is PrStream s)
                {
                    var ns = COSBase.New(new NewStream());
                    copies[r.Number] = ns;
                    foreach (PdfName k in s.Keys)
                        if (!k.Equals(PdfName.LENGTH) && !k.Equals(PdfName.Filter) && !k.Equals(PdfName.Decodeparms)) ns.Put(k, Copy(s.Get(k), copies));
                    ns.Set(PdfReader.GetStreamBytes(s));
                    return ns;
                }
                if (target is PdfDictionary)
                {
                    var nd = COSBase.New(new PdfDictionary());
                    copies[r.Number] = nd;
                    foreach (PdfName k in ((PdfDictionary)target).Keys) nd.Put(k, Copy(((PdfDictionary)target).Get(k), copies));
                    return nd;
                }
                return Copy(target, copies);
            }
            if (v is PdfDictionary d)
            {
                var nd = COSBase.New(new PdfDictionary(), true);
                foreach (PdfName k in d.Keys) nd.Put(k, Copy(d.Get(k), copies));
                return nd;
            }
            if (v is PdfArray a)
            {
                var na = new PdfArray();
                foreach (PdfObject e in a.ArrayList) na.Add(Copy(e, copies));
                return na;
            }
            return v;
        }
    }
}

namespace org.apache.pdfbox.pdmodel.interactive.digitalsignature.visible
{
    // The picture and the box of a visible signature; x and y count from the top left of the page as shown.
    public class PDVisibleSignDesigner
    {
        internal readonly PDDocument doc;
        internal readonly byte[] image;
        internal readonly int pageNumber;
        internal float x, y, w, h;
        internal bool rotate;
        internal string fieldName;

        public PDVisibleSignDesigner(PDDocument document, InputStream imageStream, int page)
        {
            doc = document;
            image = imageStream.readAll();
            pageNumber = page;
            using (var bmp = new System.Drawing.Bitmap(new System.IO.MemoryStream(image)))
            {
                w = bmp.Width;
                h = bmp.Height;
            }
        }
        public PDVisibleSignDesigner xAxis(float x) { this.x = x; return this; }
        public PDVisibleSignDesigner yAxis(float y) { this.y = y; return this; }
        public PDVisibleSignDesigner width(float w) { this.w = w; return this; }
        public PDVisibleSignDesigner height(float h) { this.h = h; return this; }
        public PDVisibleSignDesigner signatureFieldName(string name) { fieldName = name; return this; }
        // Places the box and turns the picture for the page's /Rotate.
        public PDVisibleSignDesigner adjustForRotation() { rotate = true; return this; }
    }

    public class PDVisibleSigProperties
    {
        private string name, location, reason;
        private int pageNumber;
        private bool enabled;
        private PDVisibleSignDesigner designer;
        private byte[] template;

        public PDVisibleSigProperties signerName(string name) { this.name = name; return this; }
        public PDVisibleSigProperties signerLocation(string location) { this.location = location; return this; }
        public PDVisibleSigProperties signatureReason(string reason) { this.reason = reason; return this; }
        public PDVisibleSigProperties page(int page) { pageNumber = page; return this; }
        public PDVisibleSigProperties visualSignEnabled(bool enabled) { this.enabled = enabled; return this; }
        public PDVisibleSigProperties setPdVisibleSignature(PDVisibleSignDesigner designer) { this.designer = designer; return this; }
        public string getSignerName() => name;
        public string getSignerLocation() => location;
        public string getSignatureReason() => reason;
        public int getPage() => pageNumber;
        public bool isVisualSignEnabled() => enabled;
        public InputStream getVisibleSignature() => template == null ? null : new ByteArrayInputStream(template);

        // Builds the template document: one page whose signature widget shows the designer's picture in its box.
        public void buildSignature()
        {
            PDDocument src = designer.doc;
            PDPage page = src.getPage(designer.pageNumber - 1);
            int rotation = designer.rotate ? page.getRotation() : 0;
            float pw = page.getMediaBox().getWidth(), ph = page.getMediaBox().getHeight();
            float x = designer.x, y = designer.y, w = designer.w, h = designer.h;
            var rect = new PDRectangle();
            switch (rotation)
            {
                case 90: rect.setLowerLeftX(y); rect.setUpperRightX(y + h); rect.setLowerLeftY(x); rect.setUpperRightY(x + w); break;
                case 180: rect.setLowerLeftX(pw - x - w); rect.setUpperRightX(pw - x); rect.setLowerLeftY(y); rect.setUpperRightY(y + h); break;
                case 270: rect.setLowerLeftX(pw - y - h); rect.setUpperRightX(pw - y); rect.setLowerLeftY(ph - x - w); rect.setUpperRightY(ph - x); break;
                default: rect.setLowerLeftX(x); rect.setUpperRightX(x + w); rect.setLowerLeftY(ph - y - h); rect.setUpperRightY(ph - y); break;
            }
            var doc = new PDDocument();
            doc.addPage(new PDPage());
            var form = new PDAcroForm(doc);
            doc.getDocumentCatalog().setAcroForm(form);
            var field = new PDSignatureField(form);
            if (!string.IsNullOrEmpty(designer.fieldName)) field.setPartialName(designer.fieldName);
            form.getFields().add(field);
            var widget = (PDAnnotationWidget)field.getWidgets().get(0);
            widget.setRectangle(rect);
            // PDFBox's builder nests the picture in further form XObjects inside the appearance.
            // Here the picture is drawn straight into the widget's normal appearance stream.
            var xobj = new PDFormXObject(new PDStream(doc));
            xobj.setResources(new PDResources());
            xobj.setFormType(1);
            xobj.setBBox(new PDRectangle(w, h));
            if (rotation != 0) xobj.setMatrix(java.awt.geom.AffineTransform.getQuadrantRotateInstance(rotation / 90));
            var appearance = new PDAppearanceDictionary();
            var stream = new PDAppearanceStream(xobj.getCOSObject());
            appearance.setNormalAppearance(stream);
            widget.setAppearance(appearance);
            var cs = new PDPageContentStream(doc, stream);
            cs.drawImage(PDImageXObject.createFromByteArray(doc, designer.image, "img"), 0, 0, w, h);
            cs.close();
            var baos = new ByteArrayOutputStream();
            doc.save(baos);
            template = baos.toByteArray();
        }
    }
}
