// Stand-in for Apache PDFBox 2 (IKVM build): the types and members TalmeVio calls.
using System;
using System.Collections;
using java.io;
using org.apache.pdfbox.cos;
using org.apache.pdfbox.pdmodel;
using org.apache.pdfbox.pdmodel.common;
using org.apache.pdfbox.pdmodel.graphics;
using org.apache.pdfbox.pdmodel.graphics.image;
using org.apache.pdfbox.pdmodel.graphics.state;
using org.apache.pdfbox.pdmodel.interactive.annotation;
using org.apache.pdfbox.pdmodel.interactive.digitalsignature;
using org.apache.pdfbox.pdmodel.interactive.form;

namespace javax.imageio
{
    public static class ImageIO
    {
        public static void setUseCache(bool useCache) { }
        public static java.awt.image.BufferedImage read(InputStream input) => throw new NotImplementedException();
        public static bool write(java.awt.image.RenderedImage im, string formatName, OutputStream output) => throw new NotImplementedException();
    }
}

namespace org.apache.pdfbox.cos
{
    public abstract class COSBase : COSObjectable
    {
        public COSBase getCOSObject() => this;
        public void setDirect(bool direct) => throw new NotImplementedException();
    }

    public class COSName : COSBase
    {
        public static readonly COSName AP = getPDFName("AP"), BM = getPDFName("BM"), CONTENTS = getPDFName("Contents"),
            DOCMDP = getPDFName("DocMDP"), DR = getPDFName("DR"), FIELDS = getPDFName("Fields"), P = getPDFName("P"),
            PERMS = getPDFName("Perms"), PROC_SET = getPDFName("ProcSet"), RECT = getPDFName("Rect"), TYPE = getPDFName("Type"),
            V = getPDFName("V"), XOBJECT = getPDFName("XObject");
        public static COSName getPDFName(string name) => throw new NotImplementedException();
        public string getName() => throw new NotImplementedException();
    }

    public class COSString : COSBase
    {
        public byte[] getBytes() => throw new NotImplementedException();
        public string toHexString() => throw new NotImplementedException();
    }

    public class COSArray : COSBase
    {
        public COSArray() => throw new NotImplementedException();
        public COSArray(int initialCapacity) => throw new NotImplementedException();
        public void add(COSBase o) => throw new NotImplementedException();
        public void addAll(COSArray other) => throw new NotImplementedException();
        public int getInt(int index) => throw new NotImplementedException();
        public COSBase getObject(int index) => throw new NotImplementedException();
        public int size() => throw new NotImplementedException();
        public void setNeedToBeUpdated(bool flag) => throw new NotImplementedException();
    }

    public class COSDictionary : COSBase
    {
        public COSDictionary() => throw new NotImplementedException();
        public COSArray getCOSArray(COSName key) => throw new NotImplementedException();
        public COSDictionary getCOSDictionary(COSName key) => throw new NotImplementedException();
        public COSBase getDictionaryObject(COSName key) => throw new NotImplementedException();
        public COSBase getDictionaryObject(string key) => throw new NotImplementedException();
        public COSBase getItem(COSName key) => throw new NotImplementedException();
        public int getInt(COSName key, int defaultValue) => throw new NotImplementedException();
        public void setInt(COSName key, int value) => throw new NotImplementedException();
        public void setItem(COSName key, COSBase value) => throw new NotImplementedException();
        public void setItem(COSName key, COSObjectable value) => throw new NotImplementedException();
        public void setItem(string key, COSBase value) => throw new NotImplementedException();
        public void setName(COSName key, string value) => throw new NotImplementedException();
        public void setName(string key, string value) => throw new NotImplementedException();
        public void setNeedToBeUpdated(bool flag) => throw new NotImplementedException();
    }

    public class COSStream : COSDictionary
    {
    }
}

namespace org.apache.pdfbox.io
{
    public static class IOUtils
    {
        public static void closeQuietly(Closeable c)
        {
            try { c?.close(); } catch (Exception) { }
        }
    }
}

namespace org.apache.pdfbox.util
{
    public class Matrix
    {
        public static Matrix getScaleInstance(float sx, float sy) => throw new NotImplementedException();
        public static Matrix getTranslateInstance(float tx, float ty) => throw new NotImplementedException();
    }
}

namespace org.apache.pdfbox.pdmodel.common
{
    public interface COSObjectable
    {
        COSBase getCOSObject();
    }

    public class PDRectangle : COSObjectable
    {
        public PDRectangle() => throw new NotImplementedException();
        public PDRectangle(float width, float height) => throw new NotImplementedException();
        public COSBase getCOSObject() => throw new NotImplementedException();
        public float getWidth() => throw new NotImplementedException();
        public float getHeight() => throw new NotImplementedException();
        public float getLowerLeftX() => throw new NotImplementedException();
        public float getLowerLeftY() => throw new NotImplementedException();
        public float getUpperRightX() => throw new NotImplementedException();
        public float getUpperRightY() => throw new NotImplementedException();
        public void setLowerLeftX(float v) => throw new NotImplementedException();
        public void setLowerLeftY(float v) => throw new NotImplementedException();
        public void setUpperRightX(float v) => throw new NotImplementedException();
        public void setUpperRightY(float v) => throw new NotImplementedException();
    }

    public class PDStream : COSObjectable
    {
        public PDStream(PDDocument doc) => throw new NotImplementedException();
        public COSBase getCOSObject() => throw new NotImplementedException();
        public OutputStream createOutputStream() => throw new NotImplementedException();
    }

    public class COSArrayList : java.util.List
    {
        public COSArrayList() => throw new NotImplementedException();
        public COSArrayList(java.util.List actualList, COSArray cosArray) => throw new NotImplementedException();
        public bool add(object o) => throw new NotImplementedException();
        public bool addAll(java.util.Collection c) => throw new NotImplementedException();
        public object get(int index) => throw new NotImplementedException();
        public int size() => throw new NotImplementedException();
        public IEnumerator GetEnumerator() => throw new NotImplementedException();
    }
}

namespace org.apache.pdfbox.pdmodel
{
    public class PDDocument : Closeable
    {
        public PDDocument() => throw new NotImplementedException();
        public static PDDocument load(byte[] input) => throw new NotImplementedException();
        public static PDDocument load(byte[] input, string password) => throw new NotImplementedException();
        public static PDDocument load(File file, string password) => throw new NotImplementedException();
        public void addPage(PDPage page) => throw new NotImplementedException();
        public void addSignature(PDSignature sigObject, SignatureOptions options) => throw new NotImplementedException();
        public void close() => throw new NotImplementedException();
        public PDDocumentCatalog getDocumentCatalog() => throw new NotImplementedException();
        public int getNumberOfPages() => throw new NotImplementedException();
        public PDPage getPage(int pageIndex) => throw new NotImplementedException();
        public PDPageTree getPages() => throw new NotImplementedException();
        public java.util.List getSignatureFields() => throw new NotImplementedException();
        public bool isEncrypted() => throw new NotImplementedException();
        public void save(OutputStream output) => throw new NotImplementedException();
        public void save(string fileName) => throw new NotImplementedException();
        public ExternalSigningSupport saveIncrementalForExternalSigning(OutputStream output) => throw new NotImplementedException();
    }

    public class PDDocumentCatalog : COSObjectable
    {
        COSBase COSObjectable.getCOSObject() => getCOSObject();
        public COSDictionary getCOSObject() => throw new NotImplementedException();
        public PDAcroForm getAcroForm() => throw new NotImplementedException();
        public void setAcroForm(PDAcroForm acroForm) => throw new NotImplementedException();
    }

    public class PDPage : COSObjectable
    {
        public PDPage() => throw new NotImplementedException();
        COSBase COSObjectable.getCOSObject() => getCOSObject();
        public COSDictionary getCOSObject() => throw new NotImplementedException();
        public java.util.List getAnnotations() => throw new NotImplementedException();
        public void setAnnotations(java.util.List annotations) => throw new NotImplementedException();
        public PDRectangle getMediaBox() => throw new NotImplementedException();
        public int getRotation() => throw new NotImplementedException();
    }

    public class PDPageTree : IEnumerable
    {
        public PDPage get(int index) => throw new NotImplementedException();
        public int getCount() => throw new NotImplementedException();
        public int indexOf(PDPage page) => throw new NotImplementedException();
        public IEnumerator GetEnumerator() => throw new NotImplementedException();
    }

    public class PDResources : COSObjectable
    {
        public PDResources() => throw new NotImplementedException();
        COSBase COSObjectable.getCOSObject() => getCOSObject();
        public COSDictionary getCOSObject() => throw new NotImplementedException();
        public COSName add(PDXObject xobject, string prefix) => throw new NotImplementedException();
        public COSName add(PDExtendedGraphicsState extGState) => throw new NotImplementedException();
        public void put(COSName name, PDXObject xobject) => throw new NotImplementedException();
    }

    public class PDPageContentStream : Closeable
    {
        public PDPageContentStream(PDDocument document, PDPage sourcePage, bool appendContent, bool compress, bool resetContext) => throw new NotImplementedException();
        public PDPageContentStream(PDDocument doc, PDAppearanceStream appearance) => throw new NotImplementedException();
        public void beginText() => throw new NotImplementedException();
        public void endText() => throw new NotImplementedException();
        public void close() => throw new NotImplementedException();
        public void drawImage(PDImageXObject image, float x, float y) => throw new NotImplementedException();
        public void drawImage(PDImageXObject image, float x, float y, float width, float height) => throw new NotImplementedException();
        public void drawXObject(PDXObject xobject, java.awt.geom.AffineTransform transform) => throw new NotImplementedException();
        public void newLineAtOffset(float tx, float ty) => throw new NotImplementedException();
        public void saveGraphicsState() => throw new NotImplementedException();
        public void restoreGraphicsState() => throw new NotImplementedException();
        public void setFont(font.PDFont font, float fontSize) => throw new NotImplementedException();
        public void setGraphicsStateParameters(PDExtendedGraphicsState state) => throw new NotImplementedException();
        public void setNonStrokingColor(java.awt.Color color) => throw new NotImplementedException();
        public void setTextMatrix(util.Matrix matrix) => throw new NotImplementedException();
        public void showText(string text) => throw new NotImplementedException();
        public void transform(util.Matrix matrix) => throw new NotImplementedException();
    }
}

namespace org.apache.pdfbox.pdmodel.font
{
    public abstract class PDFont : COSObjectable
    {
        public COSBase getCOSObject() => throw new NotImplementedException();
        public PDFontDescriptor getFontDescriptor() => throw new NotImplementedException();
        public float getStringWidth(string text) => throw new NotImplementedException();
    }

    public class PDFontDescriptor
    {
        public float getAscent() => throw new NotImplementedException();
        public float getCapHeight() => throw new NotImplementedException();
        public float getXHeight() => throw new NotImplementedException();
        public PDRectangle getFontBoundingBox() => throw new NotImplementedException();
    }

    public class PDType0Font : PDFont
    {
        public static PDType0Font load(PDDocument doc, File file) => throw new NotImplementedException();
    }
}

namespace org.apache.pdfbox.pdmodel.graphics
{
    public abstract class PDXObject : COSObjectable
    {
        COSBase COSObjectable.getCOSObject() => getCOSObject();
        public COSStream getCOSObject() => throw new NotImplementedException();
    }
}

namespace org.apache.pdfbox.pdmodel.graphics.form
{
    public class PDFormXObject : PDXObject
    {
        public PDFormXObject(PDDocument doc) => throw new NotImplementedException();
        public PDFormXObject(PDStream stream) => throw new NotImplementedException();
        public PDResources getResources() => throw new NotImplementedException();
        public void setResources(PDResources resources) => throw new NotImplementedException();
        public void setBBox(PDRectangle bbox) => throw new NotImplementedException();
        public void setFormType(int formType) => throw new NotImplementedException();
        public void setMatrix(java.awt.geom.AffineTransform transform) => throw new NotImplementedException();
    }
}

namespace org.apache.pdfbox.pdmodel.graphics.image
{
    public class PDImageXObject : PDXObject
    {
        public static PDImageXObject createFromByteArray(PDDocument document, byte[] byteArray, string name) => throw new NotImplementedException();
        public java.awt.image.BufferedImage getImage() => throw new NotImplementedException();
    }

    public static class LosslessFactory
    {
        public static PDImageXObject createFromImage(PDDocument document, java.awt.image.BufferedImage image) => throw new NotImplementedException();
    }
}

namespace org.apache.pdfbox.pdmodel.graphics.state
{
    public class PDExtendedGraphicsState : COSObjectable
    {
        public PDExtendedGraphicsState(COSDictionary dictionary) => throw new NotImplementedException();
        public COSBase getCOSObject() => throw new NotImplementedException();
    }
}

namespace org.apache.pdfbox.pdmodel.interactive.annotation
{
    public abstract class PDAnnotation : COSObjectable
    {
        public COSBase getCOSObject() => throw new NotImplementedException();
        public PDPage getPage() => throw new NotImplementedException();
        public void setPage(PDPage page) => throw new NotImplementedException();
        public PDRectangle getRectangle() => throw new NotImplementedException();
        public void setRectangle(PDRectangle rectangle) => throw new NotImplementedException();
        public void setAppearance(PDAppearanceDictionary appearance) => throw new NotImplementedException();
    }

    public class PDAnnotationWidget : PDAnnotation
    {
    }

    public class PDAppearanceDictionary : COSObjectable
    {
        public PDAppearanceDictionary() => throw new NotImplementedException();
        COSBase COSObjectable.getCOSObject() => getCOSObject();
        public COSDictionary getCOSObject() => throw new NotImplementedException();
        public void setNormalAppearance(PDAppearanceStream appearanceStream) => throw new NotImplementedException();
    }

    public class PDAppearanceStream : graphics.form.PDFormXObject
    {
        public PDAppearanceStream(COSStream stream) : base((PDStream)null) => throw new NotImplementedException();
    }
}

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
        public PDPropBuildDataDict(COSDictionary dict) => throw new NotImplementedException();
        public COSBase getCOSObject() => throw new NotImplementedException();
        public void setName(string name) => throw new NotImplementedException();
    }

    public class PDPropBuild : COSObjectable
    {
        public PDPropBuild() => throw new NotImplementedException();
        public COSBase getCOSObject() => throw new NotImplementedException();
        public void setPDPropBuildApp(PDPropBuildDataDict app) => throw new NotImplementedException();
    }

    public class PDSignature : COSObjectable
    {
        public static readonly COSName FILTER_ADOBE_PPKLITE = COSName.getPDFName("Adobe.PPKLite");
        public static readonly COSName FILTER_CNCA_DocVerify = COSName.getPDFName("CNCA.DocVerify");
        public static readonly COSName SUBFILTER_ADBE_PKCS7_DETACHED = COSName.getPDFName("adbe.pkcs7.detached");
        public PDSignature() => throw new NotImplementedException();
        COSBase COSObjectable.getCOSObject() => getCOSObject();
        public COSDictionary getCOSObject() => throw new NotImplementedException();
        public int[] getByteRange() => throw new NotImplementedException();
        public string getLocation() => throw new NotImplementedException();
        public string getName() => throw new NotImplementedException();
        public string getReason() => throw new NotImplementedException();
        public java.util.Calendar getSignDate() => throw new NotImplementedException();
        public string getSubFilter() => throw new NotImplementedException();
        public void setFilter(COSName filter) => throw new NotImplementedException();
        public void setSubFilter(COSName subfilter) => throw new NotImplementedException();
        public void setLocation(string location) => throw new NotImplementedException();
        public void setName(string name) => throw new NotImplementedException();
        public void setReason(string reason) => throw new NotImplementedException();
        public void setSignDate(java.util.Calendar cal) => throw new NotImplementedException();
        public void setPropBuild(PDPropBuild propBuild) => throw new NotImplementedException();
    }

    public class SignatureOptions : Closeable
    {
        public void setPage(int pageNumber) => throw new NotImplementedException();
        public void setPreferredSignatureSize(int size) => throw new NotImplementedException();
        public void setVisualSignature(InputStream template) => throw new NotImplementedException();
        public void close() { }
    }
}

namespace org.apache.pdfbox.pdmodel.interactive.digitalsignature.visible
{
    public class PDVisibleSignDesigner
    {
        public PDVisibleSignDesigner(PDDocument document, InputStream imageStream, int page) => throw new NotImplementedException();
        public PDVisibleSignDesigner xAxis(float x) => throw new NotImplementedException();
        public PDVisibleSignDesigner yAxis(float y) => throw new NotImplementedException();
        public PDVisibleSignDesigner width(float w) => throw new NotImplementedException();
        public PDVisibleSignDesigner height(float h) => throw new NotImplementedException();
        public PDVisibleSignDesigner signatureFieldName(string name) => throw new NotImplementedException();
        public PDVisibleSignDesigner adjustForRotation() => throw new NotImplementedException();
    }

    public class PDVisibleSigProperties
    {
        public PDVisibleSigProperties signerName(string name) => throw new NotImplementedException();
        public PDVisibleSigProperties signerLocation(string location) => throw new NotImplementedException();
        public PDVisibleSigProperties signatureReason(string reason) => throw new NotImplementedException();
        public PDVisibleSigProperties page(int page) => throw new NotImplementedException();
        public PDVisibleSigProperties visualSignEnabled(bool enabled) => throw new NotImplementedException();
        public PDVisibleSigProperties setPdVisibleSignature(PDVisibleSignDesigner designer) => throw new NotImplementedException();
        public void buildSignature() => throw new NotImplementedException();
        public string getSignerName() => throw new NotImplementedException();
        public string getSignerLocation() => throw new NotImplementedException();
        public string getSignatureReason() => throw new NotImplementedException();
        public int getPage() => throw new NotImplementedException();
        public bool isVisualSignEnabled() => throw new NotImplementedException();
        public InputStream getVisibleSignature() => throw new NotImplementedException();
    }
}

namespace org.apache.pdfbox.pdmodel.interactive.form
{
    public class PDAcroForm : COSObjectable
    {
        public PDAcroForm(PDDocument doc) => throw new NotImplementedException();
        COSBase COSObjectable.getCOSObject() => getCOSObject();
        public COSDictionary getCOSObject() => throw new NotImplementedException();
        public PDField getField(string fullyQualifiedName) => throw new NotImplementedException();
        public PDFieldTree getFieldTree() => throw new NotImplementedException();
        public java.util.List getFields() => throw new NotImplementedException();
        public void setFields(java.util.List fields) => throw new NotImplementedException();
        public void setAppendOnly(bool appendOnly) => throw new NotImplementedException();
        public void setSignaturesExist(bool signaturesExist) => throw new NotImplementedException();
    }

    public abstract class PDField : COSObjectable
    {
        COSBase COSObjectable.getCOSObject() => getCOSObject();
        public COSDictionary getCOSObject() => throw new NotImplementedException();
        public string getFullyQualifiedName() => throw new NotImplementedException();
        public string getPartialName() => throw new NotImplementedException();
        public void setPartialName(string name) => throw new NotImplementedException();
        public abstract java.util.List getWidgets();
    }

    public class PDNonTerminalField : PDField
    {
        public override java.util.List getWidgets() => throw new NotImplementedException();
    }

    public abstract class PDTerminalField : PDField
    {
        public override java.util.List getWidgets() => throw new NotImplementedException();
    }

    public class PDSignatureField : PDTerminalField
    {
        public PDSignatureField(PDAcroForm acroForm) => throw new NotImplementedException();
        public PDSignatureField(PDAcroForm acroForm, int kind) => throw new NotImplementedException();
        public PDSignature getSignature() => throw new NotImplementedException();
    }

    public class PDFieldTree : IEnumerable
    {
        public IEnumerator GetEnumerator() => throw new NotImplementedException();
    }

    public static class PDFieldFactory
    {
        public static PDField createField(PDAcroForm form, COSDictionary field, PDNonTerminalField parent) => throw new NotImplementedException();
    }
}
