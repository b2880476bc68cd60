/*
 * Reads the signed signature fields of a PDF through PDFBox and returns, for each field, its name,
 * reason, byte range, first-widget rectangle and page index, sorted by position in the file. The
 * path and byte-array entry points load a PDDocument, using an empty password when none is given,
 * then pass it to the PDDocument overload and close it in finally. That overload leaves closing to
 * its caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

using org.apache.pdfbox.pdmodel;
using org.apache.pdfbox.pdmodel.common;
using org.apache.pdfbox.pdmodel.interactive.annotation;
using org.apache.pdfbox.pdmodel.interactive.digitalsignature;
using org.apache.pdfbox.pdmodel.interactive.form;

namespace TalmeVio
{
    /// <summary>
    /// 签名域信息：每个已签名的签名域的页码（从 0 起）、名称、矩形、原因和签名范围，
    /// 按 SignatureVerifier 的顺序（签名范围先后）编号，从 1 起。
    /// </summary>
    [Guid("7827E3AF-6E7A-4DCA-A04B-9FFBD0383DEF")]
    [ProgId("Weltano.SignatureDetector")]
    [ClassInterface(ClassInterfaceType.None)]
    public class SignatureDetector : ISignatureDetector
    {
        /// <summary>
        /// A load failure, such as a wrong password or a non-PDF file, returns a new empty
        /// SignatureFieldInfo. Its ErrorCode is not set here, unlike the failure path of the
        /// PDDocument overload.
        /// </summary>
        public ISignatureFieldInfo GetSignatureFieldInfo(string path, string pwd)
        {
            PDDocument doc = null;
            try
            {
                doc = PDDocument.load(new java.io.File(path), pwd ?? "");
                return GetSignatureFieldInfo(doc);
            }
            catch (Exception)
            {
                return new SignatureFieldInfo();
            }
            finally
            {
                if (doc != null)
                {
                    doc.close();
                }
            }
        }

        public ISignatureFieldInfo GetSignatureFieldInfoFromBinary(byte[] fileBytes, string pwd)
        {
            PDDocument doc = null;
            try
            {
                doc = PDDocument.load(fileBytes, pwd ?? "");
                return GetSignatureFieldInfo(doc);
            }
            catch (Exception)
            {
                return new SignatureFieldInfo();
            }
            finally
            {
                if (doc != null)
                {
                    doc.close();
                }
            }
        }

        /// <summary>
        /// 已打开文档的签名域信息；文档不变，由调用方关闭。读取失败时 ErrorCode 为失败。
        /// </summary>
        public ISignatureFieldInfo GetSignatureFieldInfo(PDDocument doc)
        {
            SignatureFieldInfo info = new SignatureFieldInfo();
            try
            {
                List<SignatureField> fields = new List<SignatureField>();
                java.util.List signatureFields = doc.getSignatureFields();
                for (int i = 0; i < signatureFields.size(); i++)
                {
                    PDSignatureField signField = (PDSignatureField)signatureFields.get(i);
                    PDSignature signature = signField.getSignature();
                    // An unsigned field has no signature value and is skipped, so the result can
                    // hold fewer entries than the document has signature fields.
                    if (signature == null)
                    {
                        continue;
                    }
                    SignatureField field = new SignatureField();
                    field.name = signField.getPartialName();
                    field.reason = signature.getReason();
                    field.byteRange = signature.getByteRange();
                    // Stays -1 when the field has no widget or the widget has no page reference.
                    field.pageNum = -1;
                    java.util.List widgets = signField.getWidgets();
                    if (widgets.size() > 0)
                    {
                        // Only the first widget's rectangle and page are reported.
                        PDAnnotationWidget widget = (PDAnnotationWidget)widgets.get(0);
                        PDRectangle rect = widget.getRectangle();
                        if (rect != null)
                        {
                            field.xPos = rect.getLowerLeftX();
                            field.yPos = rect.getLowerLeftY();
                            field.width = rect.getWidth();
                            field.height = rect.getHeight();
                        }
                        PDPage page = widget.getPage();
                        if (page != null)
                        {
                            // indexOf gives -1 if the referenced page is not in the document's
                            // page tree.
                            field.pageNum = doc.getPages().indexOf(page);
                        }
                    }
                    fields.Add(field);
                }
                // byteRange[1] is the offset where the /Contents gap begins, so later signatures
                // sort later: ranges [0, 840, ...] and [0, 15200, ...] sort as 840 then 15200. A
                // missing range, or one that does not have four numbers, sorts last through
                // int.MaxValue. OrderBy is stable, so ties keep field order.
                foreach (SignatureField field in fields.OrderBy(f => f.byteRange != null && f.byteRange.Length == 4 ? f.byteRange[1] : int.MaxValue))
                {
                    info.Add(field);
                }
                // Reached only after every field is added; an exception while collecting leaves
                // info empty and marked failed.
                info.ErrorCode = info.ERRCODE_SUCCEEDED;
            }
            catch (Exception)
            {
                info.ErrorCode = info.ERRCODE_FAILED;
            }
            return info;
        }
    }
}
