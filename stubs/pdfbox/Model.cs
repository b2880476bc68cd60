// Stand-in for PDFBox's document model (pdmodel: catalog, pages, resources, rectangles, streams, forms, annotations, signatures).
using System;
using System.Collections;
using System.Collections.Generic;
using iTextSharp.text.pdf;
using java.io;
using org.apache.pdfbox.cos;
using org.apache.pdfbox.pdmodel.common;
using org.apache.pdfbox.pdmodel.graphics;
using org.apache.pdfbox.pdmodel.graphics.state;
using org.apache.pdfbox.pdmodel.interactive.annotation;
using org.apache.pdfbox.pdmodel.interactive.digitalsignature;
using org.apache.pdfbox.pdmodel.interactive.form;

namespace org.apache.pdfbox.pdmodel.common
{
    public interface COSObjectable
    {
        COSBase getCOSObject();
    }

    public class PDRectangle : COSObjectable
    {
        private float llx, lly, urx, ury;
        public PDRectangle() { }
        public PDRectangle(float width, float height) { urx = width; ury = height; }
        internal PDRectangle(PdfArray a)
        {
            float[] v = new float[4];
            for (int i = 0; i < 4 && i < a.Size; i++) v[i] = PdfReader.GetPdfObject(a[i]) is PdfNumber n ? n.FloatValue : 0;
            llx = Math.Min(v[0], v[2]); urx = Math.Max(v[0], v[2]);
            lly = Math.Min(v[1], v[3]); ury = Math.Max(v[1], v[3]);
        }
        internal PdfArray ToArray() => new PdfArray(new[] { llx, lly, urx, ury });
        public COSBase getCOSObject() => COSBase.Wrap(COSBase.New(ToArray(), true), null);
        public float getWidth() => urx - llx;
        public float getHeight() => ury - lly;
        public float getLowerLeftX() => llx;
        public float getLowerLeftY() => lly;
        public float getUpperRightX() => urx;
        public float getUpperRightY() => ury;
        public void setLowerLeftX(float v) => llx = v;
        public void setLowerLeftY(float v) => lly = v;
        public void setUpperRightX(float v) => urx = v;
        public void setUpperRightY(float v) => ury = v;
    }

    public class PDStream : COSObjectable
    {
        internal readonly COSStream stream;
        /// <summary>
        /// The document is not used. PDFBox creates the stream through the document's COS document,
        /// while here it is a free-standing stream.
        /// </summary>
        public PDStream(PDDocument doc) { stream = new COSStream(); }
        internal PDStream(COSStream stream) { this.stream = stream; }
        public COSBase getCOSObject() => stream;
        public OutputStream createOutputStream() => new StreamWriter(stream, false);
    }

    // Collects what is written and sets it as the stream's data on close (appended to the old data when asked).
    internal sealed class StreamWriter : OutputStream
    {
        private readonly COSStream stream;
        private readonly System.IO.MemoryStream ms = new System.IO.MemoryStream();
        internal StreamWriter(COSStream stream, bool append)
        {
            this.stream = stream;
            if (append) { byte[] old = stream.GetData(); ms.Write(old, 0, old.Length); }
        }
        public override void write(byte[] b, int off, int len) => ms.Write(b, off, len);
        public override void close() => stream.SetData(ms.ToArray());
    }

    // A list of model objects; where it stands for a COS array, adding to it adds to that array.
    public class COSArrayList : java.util.ArrayList
    {
        internal readonly COSArray array;
        /// <summary>
        /// A list built this way has no COS array behind it, so add reaches only the list. PDFBox's
        /// no-argument COSArrayList makes a new COS array for it.
        /// </summary>
        public COSArrayList() { }
        public COSArrayList(java.util.List actualList, COSArray cosArray)
        {
            foreach (object o in actualList) items.Add(o);
            array = cosArray;
        }
        public override bool add(object o)
        {
            items.Add(o);
            array?.add(((COSObjectable)o).getCOSObject());
            return true;
        }
    }
}

namespace org.apache.pdfbox.pdmodel
{
    public class PDDocumentCatalog : COSObjectable
    {
        private readonly COSDictionary dict;
        internal PDDocumentCatalog(COSDictionary dict) { this.dict = dict; }
        COSBase COSObjectable.getCOSObject() => dict;
        public COSDictionary getCOSObject() => dict;
        public PDAcroForm getAcroForm()
        {
            COSDictionary d = dict.getCOSDictionary(COSName.getPDFName("AcroForm"));
            return d == null ? null : new PDAcroForm(d);
        }
        public void setAcroForm(PDAcroForm acroForm) => dict.setItem(COSName.getPDFName("AcroForm"), acroForm);
    }

    public class PDPage : COSObjectable
    {
        private readonly COSDictionary dict;
        public PDPage()
        {
            dict = new COSDictionary();
            dict.Put(PdfName.TYPE, PdfName.Page);
            dict.Put(PdfName.Mediabox, new PdfArray(new float[] { 0, 0, 612, 792 }));
            dict.Put(PdfName.Resources, COSBase.New(new PdfDictionary(), true));
        }
        internal PDPage(COSDictionary dict) { this.dict = dict; }
        COSBase COSObjectable.getCOSObject() => dict;
        public COSDictionary getCOSObject() => dict;

        // Looks a page attribute up in the page and then its ancestors.
        internal COSBase Inherited(string key)
        {
            for (COSDictionary d = dict; d != null; d = d.getCOSDictionary(COSName.getPDFName("Parent")))
            {
                COSBase v = d.getDictionaryObject(key);
                if (v != null) return v;
            }
            return null;
        }

        // As PDFBox: the list is backed by the page's /Annots (a new array when there is none), so an add
        // before or after setAnnotations reaches the page.
        public java.util.List getAnnotations()
        {
            var list = new java.util.ArrayList();
            var a = dict.getDictionaryObject("Annots") as COSArray;
            if (a != null)
                for (int i = 0; i < a.size(); i++)
                    if (a.getObject(i) is COSDictionary d)
                        list.add(PDAnnotation.Create(d));
            return new COSArrayList(list, a ?? new COSArray());
        }

        public void setAnnotations(java.util.List annotations)
        {
            if (annotations is COSArrayList backed && backed.array != null)
            {
                dict.setItem("Annots", backed.array);
                return;
            }
            var a = new COSArray();
            foreach (object o in annotations) a.add(((COSObjectable)o).getCOSObject());
            dict.setItem("Annots", a);
        }

        public PDRectangle getMediaBox() =>
            Inherited("MediaBox") is COSArray a ? new PDRectangle((PdfArray)a.o) : new PDRectangle(612, 792);

        /// <summary>
        /// Worked example: /Rotate -90 gives -90 % 360 = -90, which then becomes 270, and 450 gives
        /// 90. PDFBox returns 0 for an angle that is not a multiple of 90, while this stub returns
        /// it reduced, so 45 stays 45.
        /// </summary>
        public int getRotation()
        {
            int r = Inherited("Rotate") is COSBase v && v.o is PdfNumber n ? n.IntValue : 0;
            r %= 360;
            return r < 0 ? r + 360 : r;
        }

        internal PDResources Resources()
        {
            if (!(Inherited("Resources") is COSDictionary res))
            {
                res = new COSDictionary();
                res.setDirect(true);
                dict.setItem("Resources", res);
            }
            return new PDResources(res);
        }

        public override bool Equals(object obj) => obj is PDPage p && ReferenceEquals(p.dict.o, dict.o);
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(dict.o);
    }

    public class PDPageTree : IEnumerable
    {
        private readonly PDDocument doc;
        internal PDPageTree(PDDocument doc) { this.doc = doc; }
        public PDPage get(int index) => doc.getPage(index);
        public int getCount() => doc.getNumberOfPages();
        public int indexOf(PDPage page)
        {
            for (int i = 0; i < getCount(); i++)
                if (get(i).Equals(page)) return i;
            return -1;
        }
        public IEnumerator GetEnumerator()
        {
            for (int i = 0; i < getCount(); i++) yield return get(i);
        }
    }

    public class PDResources : COSObjectable
    {
        private readonly COSDictionary dict;
        public PDResources() { dict = new COSDictionary(); dict.setDirect(true); }
        internal PDResources(COSDictionary dict) { this.dict = dict; }
        COSBase COSObjectable.getCOSObject() => dict;
        public COSDictionary getCOSObject() => dict;

        private COSDictionary Kind(string kind)
        {
            if (!(dict.getDictionaryObject(kind) is COSDictionary d))
            {
                d = new COSDictionary();
                d.setDirect(true);
                dict.setItem(kind, d);
            }
            return d;
        }

        // Adds obj under a new name made of prefix and a number, and returns that name.
        internal COSName Add(string kind, string prefix, COSBase obj)
        {
            COSDictionary d = Kind(kind);
            for (int i = 1; ; i++)
            {
                var name = new PdfName(prefix + i);
                if (d.Dict.Get(name) == null)
                {
                    d.Put(name, COSBase.Store(obj));
                    return new COSName(name);
                }
            }
        }

        /// <summary>
        /// Each call stores the object under a new name, even when the same object is already
        /// listed in that kind. PDFBox hands back the name it already has.
        /// </summary>
        public COSName add(PDXObject xobject, string prefix) => Add("XObject", prefix, xobject.getCOSObject());
        public COSName add(PDExtendedGraphicsState extGState) => Add("ExtGState", "gs", extGState.getCOSObject());
        internal COSName add(font.PDFont font) => Add("Font", "F", font.getCOSObject());
        public void put(COSName name, PDXObject xobject) => Kind("XObject").setItem(name, xobject.getCOSObject());

        public java.lang.Iterable getXObjectNames()
        {
            var names = new java.util.ArrayList();
            if (dict.getDictionaryObject("XObject") is COSDictionary d)
                foreach (PdfName name in d.Dict.Keys) names.add(new COSName(name));
            return names;
        }

        public graphics.PDXObject getXObject(COSName name)
        {
            if (!(dict.getDictionaryObject("XObject") is COSDictionary d) || !(d.getDictionaryObject(name) is COSStream s)) return null;
            return PdfName.Image.Equals(s.Dict.Get(PdfName.Subtype))
                ? new graphics.image.PDImageXObject(s) : (graphics.PDXObject)new graphics.form.PDFormXObject(s);
        }
    }
}

namespace org.apache.pdfbox.pdmodel.graphics.state
{
    public class PDExtendedGraphicsState : COSObjectable
    {
        private readonly COSDictionary dict;
        public PDExtendedGraphicsState(COSDictionary dictionary) { dict = dictionary; }
        public COSBase getCOSObject() => dict;
    }
}

namespace org.apache.pdfbox.pdmodel.interactive.annotation
{
    public abstract class PDAnnotation : COSObjectable
    {
        internal readonly COSDictionary dict;
        internal PDAnnotation(COSDictionary dict) { this.dict = dict; }
        /// <summary>
        /// PDFBox makes a class for each subtype, such as link or text. Here every subtype other
        /// than /Widget becomes one generic annotation type.
        /// </summary>
        internal static PDAnnotation Create(COSDictionary d) =>
            d.Dict.Get(PdfName.Subtype) is PdfName s && s.Equals(PdfName.Widget) ? new PDAnnotationWidget(d) : (PDAnnotation)new PDOtherAnnotation(d);
        public COSBase getCOSObject() => dict;
        public PDPage getPage() => dict.getDictionaryObject(COSName.P) is COSDictionary p ? new PDPage(p) : null;
        public void setPage(PDPage page) => dict.setItem(COSName.P, page.getCOSObject());
        public PDRectangle getRectangle() => dict.getDictionaryObject(COSName.RECT) is COSArray a ? new PDRectangle((PdfArray)a.o) : null;
        public void setRectangle(PDRectangle rectangle) => dict.Put(PdfName.Rect, rectangle.ToArray());
        public void setAppearance(PDAppearanceDictionary appearance) => dict.setItem(COSName.AP, appearance.getCOSObject());
        public PDAppearanceDictionary getAppearance() => dict.getDictionaryObject(COSName.AP) is COSDictionary d ? new PDAppearanceDictionary(d) : null;
    }

    public class PDAnnotationWidget : PDAnnotation
    {
        public PDAnnotationWidget() : base(NewWidget()) { }
        internal PDAnnotationWidget(COSDictionary d) : base(d) { }
        private static COSDictionary NewWidget()
        {
            var d = new COSDictionary();
            d.Put(PdfName.TYPE, PdfName.Annot);
            d.Put(PdfName.Subtype, PdfName.Widget);
            return d;
        }
    }

    internal sealed class PDOtherAnnotation : PDAnnotation
    {
        internal PDOtherAnnotation(COSDictionary d) : base(d) { }
    }

    public class PDAppearanceDictionary : COSObjectable
    {
        private readonly COSDictionary dict;
        public PDAppearanceDictionary() { dict = new COSDictionary(); }
        internal PDAppearanceDictionary(COSDictionary dict) { this.dict = dict; }
        /// <summary>
        /// A /N that holds a dictionary of appearance states gives null here, where PDFBox still
        /// returns an entry for it.
        /// </summary>
        public PDAppearanceEntry getNormalAppearance() => dict.getDictionaryObject("N") is COSStream s ? new PDAppearanceEntry(s) : null;
        COSBase COSObjectable.getCOSObject() => dict;
        public COSDictionary getCOSObject() => dict;
        public void setNormalAppearance(PDAppearanceStream appearanceStream) => dict.setItem(COSName.getPDFName("N"), appearanceStream.getCOSObject());
    }

    public class PDAppearanceStream : graphics.form.PDFormXObject
    {
        public PDAppearanceStream(COSStream stream) : base(new PDStream(stream)) { }
        internal PDAppearanceStream(COSStream existing, bool asIs) : base(existing) { }
    }

    // The normal appearance of an annotation (a stream here; PDFBox also allows a dictionary of states).
    public class PDAppearanceEntry
    {
        private readonly COSStream stream;
        internal PDAppearanceEntry(COSStream stream) { this.stream = stream; }
        public PDAppearanceStream getAppearanceStream() => new PDAppearanceStream(stream, true);
    }
}

namespace org.apache.pdfbox.pdmodel.interactive.form
{
    public class PDAcroForm : COSObjectable
    {
        private readonly COSDictionary dict;
        public PDAcroForm(PDDocument doc)
        {
            dict = new COSDictionary();
            // Kept inside the catalog: the stamper reads the catalog's /AcroForm when it closes.
            dict.setDirect(true);
            dict.Put(PdfName.Fields, new PdfArray());
        }
        internal PDAcroForm(COSDictionary dict) { this.dict = dict; }
        COSBase COSObjectable.getCOSObject() => dict;
        public COSDictionary getCOSObject() => dict;

        public PDField getField(string fullyQualifiedName)
        {
            foreach (PDField f in getFieldTree())
                if (f.getFullyQualifiedName() == fullyQualifiedName) return f;
            return null;
        }

        public PDFieldTree getFieldTree() => new PDFieldTree(this);

        public java.util.List getFields()
        {
            COSArray a = dict.getCOSArray(COSName.FIELDS);
            if (a == null)
            {
                a = new COSArray();
                dict.setItem(COSName.FIELDS, a);
                a = dict.getCOSArray(COSName.FIELDS);
            }
            var list = new java.util.ArrayList();
            for (int i = 0; i < a.size(); i++)
                if (a.getObject(i) is COSDictionary d) list.add(PDFieldFactory.createField(this, d, null));
            return new COSArrayList(list, a);
        }

        public void setFields(java.util.List fields)
        {
            var a = new COSArray();
            foreach (object f in fields) a.add(((COSObjectable)f).getCOSObject());
            dict.setItem(COSName.FIELDS, a);
        }

        // The /SigFlags bits: 1 signatures exist, 2 append only.
        private void SigFlag(int bit, bool on)
        {
            int flags = dict.getInt(COSName.getPDFName("SigFlags"), 0);
            dict.setInt(COSName.getPDFName("SigFlags"), on ? flags | bit : flags & ~bit);
        }
        public void setAppendOnly(bool appendOnly) => SigFlag(2, appendOnly);
        public void setSignaturesExist(bool signaturesExist) => SigFlag(1, signaturesExist);
    }

    public abstract class PDField : COSObjectable
    {
        internal readonly PDAcroForm form;
        internal readonly COSDictionary dict;
        internal readonly PDNonTerminalField parent;
        internal PDField(PDAcroForm form, COSDictionary dict, PDNonTerminalField parent) { this.form = form; this.dict = dict; this.parent = parent; }
        COSBase COSObjectable.getCOSObject() => dict;
        public COSDictionary getCOSObject() => dict;
        public string getPartialName() => dict.GetText(PdfName.T);
        public void setPartialName(string name) => dict.SetText(PdfName.T, name);
        public string getFullyQualifiedName()
        {
            string name = getPartialName();
            string up = parent?.getFullyQualifiedName();
            return string.IsNullOrEmpty(up) ? name : name == null ? up : up + "." + name;
        }
        public abstract java.util.List getWidgets();
    }

    public class PDNonTerminalField : PDField
    {
        internal PDNonTerminalField(PDAcroForm form, COSDictionary dict, PDNonTerminalField parent) : base(form, dict, parent) { }
        public override java.util.List getWidgets() => new java.util.ArrayList();
        internal IEnumerable<PDField> Children()
        {
            if (dict.getDictionaryObject("Kids") is COSArray kids)
                for (int i = 0; i < kids.size(); i++)
                    if (kids.getObject(i) is COSDictionary d) yield return PDFieldFactory.createField(form, d, this);
        }
    }

    public abstract class PDTerminalField : PDField
    {
        internal PDTerminalField(PDAcroForm form, COSDictionary dict, PDNonTerminalField parent) : base(form, dict, parent) { }

        // The field's widgets: its /Kids, or the field itself where field and widget are merged.
        public override java.util.List getWidgets()
        {
            var list = new java.util.ArrayList();
            if (dict.getDictionaryObject("Kids") is COSArray kids)
            {
                for (int i = 0; i < kids.size(); i++)
                    if (kids.getObject(i) is COSDictionary d) list.add(new PDAnnotationWidget(d));
            }
            else list.add(new PDAnnotationWidget(dict));
            return list;
        }
    }

    internal sealed class PDOtherField : PDTerminalField
    {
        internal PDOtherField(PDAcroForm form, COSDictionary dict, PDNonTerminalField parent) : base(form, dict, parent) { }
    }

    public class PDSignatureField : PDTerminalField
    {
        // A new signature field merged with its one widget, named Signature<n> after the form's other fields.
        public PDSignatureField(PDAcroForm acroForm) : this(acroForm, 0)
        {
            var names = new HashSet<string>();
            foreach (PDField f in acroForm.getFieldTree()) names.Add(f.getPartialName());
            int n = 1;
            while (names.Contains("Signature" + n)) n++;
            setPartialName("Signature" + n);
        }

        // A new unnamed signature field with its widget (kind 1: the caller names it; used in batches).
        public PDSignatureField(PDAcroForm acroForm, int kind) : base(acroForm, NewField(), null) { }

        internal PDSignatureField(PDAcroForm form, COSDictionary dict, PDNonTerminalField parent) : base(form, dict, parent) { }

        private static COSDictionary NewField()
        {
            var d = new COSDictionary();
            d.Put(PdfName.Ft, PdfName.Sig);
            d.Put(PdfName.TYPE, PdfName.Annot);
            d.Put(PdfName.Subtype, PdfName.Widget);
            d.Put(PdfName.F, new PdfNumber(PdfAnnotation.FLAGS_PRINT | PdfAnnotation.FLAGS_LOCKED));
            return d;
        }

        public PDSignature getSignature() => dict.getDictionaryObject(COSName.V) is COSDictionary v ? new PDSignature(v) : null;
    }

    public class PDFieldTree : IEnumerable
    {
        private readonly PDAcroForm form;
        internal PDFieldTree(PDAcroForm form) { this.form = form; }
        public IEnumerator GetEnumerator()
        {
            var stack = new Stack<PDField>();
            var top = form.getFields();
            for (int i = top.size() - 1; i >= 0; i--) stack.Push((PDField)top.get(i));
            while (stack.Count > 0)
            {
                PDField f = stack.Pop();
                yield return f;
                if (f is PDNonTerminalField nt)
                {
                    var kids = new List<PDField>(nt.Children());
                    for (int i = kids.Count - 1; i >= 0; i--) stack.Push(kids[i]);
                }
            }
        }
    }

    public static class PDFieldFactory
    {
        /// <summary>
        /// Only the first kid is tested for a /T, where PDFBox treats the field as non-terminal
        /// when any kid has one. Every /FT other than /Sig becomes one generic field class, where
        /// PDFBox makes a class for text, button, choice and the rest.
        /// </summary>
        public static PDField createField(PDAcroForm form, COSDictionary field, PDNonTerminalField parent)
        {
            // A field whose /Kids carry names (/T) is a non-terminal one; kids without names are widgets.
            if (field.getDictionaryObject("Kids") is COSArray kids && kids.size() > 0
                && kids.getObject(0) is COSDictionary k && k.Dict.Get(PdfName.T) != null)
                return new PDNonTerminalField(form, field, parent);
            for (COSDictionary d = field; d != null; d = d.getCOSDictionary(COSName.getPDFName("Parent")))
                if (d.Dict.Get(PdfName.Ft) is PdfName ft)
                    return ft.Equals(PdfName.Sig) ? new PDSignatureField(form, field, parent) : (PDField)new PDOtherField(form, field, parent);
            return new PDOtherField(form, field, parent);
        }
    }
}
