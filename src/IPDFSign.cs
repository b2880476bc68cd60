/*
 * Declares the dual COM interface for PDF signing and verification. Properties carry the hash
 * algorithm, the source given as a file name or byte array, the destination, signature text,
 * appearance, CRL checking and server-certificate settings. Methods select a certificate, sign a
 * named field or a page rectangle, and verify one or all fields.
 */
using System;
using System.Runtime.InteropServices;

namespace TalmeVio
{
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [Guid("DF7641AA-EBF3-420F-9371-38D1A6F600C5")]


    public interface IPDFSign
    {
        Boolean IsCenterOrigin { get; set; }
        string HashAlgo { get; set; }
        string NewFieldName { get; set; }
        string SignCertBase64Encode { get; set; }
        byte[] SrcByteArray { get; set; }
        string SrcFileName { get; set; }
        string DestFileName { get; set; }
        string DefaultPassword { get; set; }
        string Reason { get; set; }
        string Location { get; set; }
        string CustomText { get; set; }


        bool IsBGImage { get; set; }
        float BGImageScale { get; set; }
        int RenderMode { get; set; }
        Boolean Visible { get; set; }
        Boolean IsVerifyCRL { get; set; }
        Boolean IsServer { get; set; }
        string SeverCertPath { get; set; }
        string ServerPassword { get; set; }
        string PdfString { get; set; }

        //报时图章
        string TsaURL { get; set; }

        long SelectCert(string issuerName, int flags);

        long SelectCertEx(string issuerName, int flags);

        /// <summary>
        /// Signing and verifying report only through a long return value; GetErrorMsg is the
        /// interface's only way to obtain message text.
        /// </summary>
        long SignField(string fieldName);

        long SignPosition(int pageNum, int xPos, int yPos, int width, int height);

        long Verify(string fieldName);

        long VerifyAllFields();

        void SetCustomTextFont(int fontType, int fontSize, int fontStyle, string fontColor);

        void SetImage(byte[] sealImage);

        string GetErrorMsg();

        void SetAllowCertType(string allowCertType);
    }
}
