/*
 * Groups standalone helper operations, most of which take the file path, certificate encoding or
 * URL they act on as an argument rather than using a loaded document. They cover fetching device
 * images by certificate, reading certificates from signed files, file transfer and temp-file
 * handling, HTML-to-PDF conversion and signature-field clearing. The remaining members build
 * serialized merge-seal information step by step.
 */
using System;
using System.Runtime.InteropServices;

namespace TalmeVio
{

    [Guid("7EAB4754-FE54-4cb5-93CB-EBC4552EEFFF")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IUtilTool
    {
        /// <summary>
        /// The GetImageFromDevicByCert and GetBase64ImgFromDevByCert overloads differ only by zoom
        /// and are renamed with suffixes for COM clients; GetBase64ImgFrmDevByCert is a separate
        /// member, not an overload.
        /// </summary>
        byte[] GetImageFromDevicByCert(string Base64certEncode);
        byte[] GetImageFromDevicByCert(string Base64certEncode, float zoom);
        string GetBase64ImgFromDevByCert(string Base64certEncode);
        string GetBase64ImgFrmDevByCert(string Base64certEncode);
        string GetBase64ImgFromDevByCert(string Base64certEncode, float zoom);

        int GetSignaturesCount(string fileName);

        /// <summary>
        /// The two overloads choose the signature field either by index or by name.
        /// </summary>
        string GetSignCertBase64Encode(string fileName, int fieldIndex);

        string GetSignCertBase64Encode(string fileName, string fieldName);

        long ExportCert(string savePath, string certBase64Encode);

        string GetCertEncode(string fileName);
        string DownloadFile(string url, string path);
        string UploadFile(string url, string path);

        void ClearTempFile();


        long Html2Pdf(string htmlFile, string pdfFile, string fontName);

        void ClearSignatureField(string filePath, string savePath, string fieldName);
        string GenerateTDCodeBase64(string TDCodeString);
        void SetCookie(string cookie);

        string GetVersion();

        string GetSignSealBase64(string filePath, string filePassword, string signatureFieldName);

        /// <summary>
        /// InitMergeSealInfo, AddMergeSealItemInfo and CreateMergeSealSerializableInfo pass no
        /// handle between them, so this sequence depends on state the instance keeps across calls;
        /// the Append members instead take serialized data as input and return the combined string.
        /// </summary>
        void InitMergeSealInfo();

        bool AddMergeSealItemInfo(string sealInfo);

        string CreateMergeSealSerializableInfo();

        string AppendMergeSealSerializableInfo(string mergeFile, bool bPath, string sealInfo);

        string GetErrorMsg();

        string AppendMergeSealSerializableWithSealItemInfo(string serialData, string ItemInfo);

        string AppendMergeSealSerializableWithSealSerializableInfo(string serialData1, string serialData2);

        bool DeleteFile(string fileName);

        bool CopyFile(string srcName, string destName, bool overwrite);
        string GetRandomTempFileName(string fileName);

        /// <summary>
        /// Unlike AppendMergeSealSerializableInfo, which returns a string, this variant takes a
        /// savePath and returns only bool.
        /// </summary>
        bool AppendMergeSealSerializableInfoUsePath(string mergeFile, bool bPath, string sealInfo, string savePath);
    }
}
