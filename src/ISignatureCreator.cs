/*
 * Declares the COM-visible contract for signing and sealing PDFs, plus the native callback
 * signatures that signing can call out to. A caller loads a document through one of the SetSignPDF
 * variants and chooses a certificate. It then sets appearance, timestamp, revocation and proxy
 * options through setters that return nothing, and finally calls one of the int-returning sign or
 * seal operations. Output and failure text come back through separate getters such as
 * GetLastSignBytes, GetLastSignPDFBase64 and GetErrorMsg rather than from the operation itself, so
 * a caller configures an instance, runs an operation on it, then queries it.
 */
using System;
using System.Runtime.InteropServices;

namespace TalmeVio
{
    /// <summary>
    /// The fixed GUID and dual interface type are what COM clients bind to; a dual interface lays
    /// out its vtable in declaration order, so adding, removing or reordering members here breaks
    /// clients built against the existing layout.
    /// </summary>
    [Guid("8E928370-D03B-47FB-823E-2E8D0A36E162")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ISignatureCreator
    {
        string SelectCert(string issuersName, int flags);
        string SelectCertEx(string issuersName, int flags);
        /// <summary>
        /// SetSignCert takes the certificate as an encoded string and SetSignCertHandle takes a
        /// native handle; both pair it with a hash algorithm name and a password and report the
        /// outcome as bool instead of throwing through the interface.
        /// </summary>
        bool SetSignCert(string certEncode, string hashAlgo, string pwd);

        bool SetSignCertHandle(IntPtr certHandle, string hashAlgo, string pwd);

        void SetSignPDF(string path, string pwd);

        void SetSignPDFBytes(byte[] pdfIn, string pwd);

        void SetSignPDFBase64(string pdfBase64, string pwd);

        void Close();

        void SetTSAUrl(string url, string user, string pwd, string hashAlgo);

        void SetVisible(bool isVisible);

        void SetCustText(string text);

        void SetReason(string reason);

        void SetLocation(string location);

        void SetBackGroundTextFontSize(int fontsize);

        void SetBackGroundTextFontPath(string fontPath);

        void SetBackGroundText(string text);

        void SetBackGroundTextHeightPercentage(float percentage);
        void SetBackGroundTextWidthPercentage(float percentage);

        void SetCRLUrl(string signCertCrlUrl, string caCertCrlUrl);

        void SetOCSPUrl(string signCertOcspUrl, string caCertOcspUrl);

        void SetRevInfoIncludeFlag(bool isIncluded);

        int GetPagesCount();
        float GetPageHeight(int pageNumber);
        float GetPageWidth(int pageNumber);
        int GetPageRotate(int pageNumber);

        /// <summary>
        /// SignPosition and SealPosition take the same page and box arguments and differ only in
        /// the last one: text for a signature appearance, image for a seal.
        /// </summary>
        int SignPosition(string savePath, int pageNum, int xPos, int yPos, int width, int height, string fieldName, string text);

        int SealPosition(string savePath, int pageNum, int xPos, int yPos, int width, int height, string fieldName, string image);

        int SignField(string savePath, string fieldName, string text);

        int SignKeyWord(string savePath, string keyWord, int startPage, int endPage, int keyWordIndex, int width, int height, int offsetX, int offsetY, string text);

        int SealKeyWord(string savePath, string keyWord, int startPage, int endPage, int keyWordIndex, int width, int height, int offsetX, int offsetY, string image);

        int SealField(string savePath, string fieldName, string image);
        string GetLastSignPDFBase64();
        byte[] GetLastSignBytes();
        string GetErrorMsg();

        void SetAllowCertType(string allowCertType);

        byte[] addImage(string fileName, byte[] Imagedata, int pageNumber, int x, int y, int w, int h);

        string addImageFromBase64(string fileName, string Imagebase64, int pageNumber, int x, int y, int w, int h);

        string addImageFromBase64Ex(string pdfFileBase64, string imageBase64, int startPage, int endPage, int xPos, int yPos, int width,  int height, string password);

        void setLogOutDir(string logOutDir);

        int AcrossPageSealSignatureAllPage(string savePath, int startPage, int endPage, int xPos, int yPos, int mode, string imageBase64, int width, int height);

        int AcrossPageSeal(string savePath, int startPage, int endPage, int xPos, int yPos, int signaturePageNumber, string sealImageBase64, int originalSignatureWidth, int originalSignatureHeight);

        void SetAcorssPageSealSignatureEnable(bool param);

        /// <summary>
        /// COM has no overloading, so the type library exporter gives the second BatchSeal a
        /// suffixed name for COM clients; the overloads differ in taking a startPage to endPage
        /// range versus an explicit pages array.
        /// </summary>
        int BatchSeal(string savePath, int startPage, int endPage, int signaturePage,  int xPos, int yPos, int width, int height, string image);

        int BatchSeal(string savePath, int[] pages, int signaturePage, int xPos, int yPos, int width, int height, string image);

        int BatchSign(string savePath, int startPage, int endPage, int signaturePage, int xPos, int yPos, int width, int height, string text);

        void SetBatchSealSignatureEnable(bool param);

        void SetAcrossPageMinWidth(int width);

        void SetProxyConfig(string host, int port);

        string GetSignatureDataBase64();

        void SetBackGroundTextHorizontalAlignment(int alignment);

        void SetBackGroundCertSignerNameVisible(bool isVisible);

        void SetBackGroundCertSubjectCVisible(bool isVisible);

        void SetBackGroundCertSubjectSTVisible(bool isVisible);

        void SetBackGroundCertSubjectLVisible(bool isVisible);

        void SetBackGroundCertSubjectOVisible(bool isVisible);

        void SetBackGroundCertSubjectOUVisible(bool isVisible);

        void SetBackGroundCertSubjectCNVisible(bool isVisible);

        void SetBackGroundTextTimeVisible(bool isVisible);

        void SetBackGroundTextTimeFormat(int format);

        bool IsReloadDocAfterSig();

        void SetReloadDocAfterSig(int reload);
        void SetBackGroundAutoFixTextFontSize(bool autoFix);

        void SetBackGroundLeftSizeTextFontSize(int fontsize);

        void SetBackGroundRightSizeTextFontSize(int fontsize);

        bool UseMergeSealModel(string mergeFile, bool bPath);

        string GetMergeSealIncrementInfo();

        bool AddMergeSealIncrementInfo(string file, bool bPath, string saveFile, string sealInfo);

        bool SetRotation(int rotation);

        /// <summary>
        /// The same export renaming applies to the SetSignCallBack overload that adds a context
        /// pointer; both receive the callback as a raw function pointer, not a delegate.
        /// </summary>
        void SetSignCallBack(IntPtr callbackPtr);

        void SetSignDataCallBack(IntPtr callbackPtr);

        void SetSignTbsCallBack(IntPtr callbackPtr);

        IKeyWordInDoc GetKeyWordInfo(string keyword);

        ICrossPageInfo[] CrossPageSplit(int type, string imageBase64, int startPage, int endPage, int xPos, int yPos, int width, int height);

        /// <summary>
        /// There is no member to remove a single entry: entries are added one per call and dropped
        /// only all at once through ClearDisposablePageSealInfo.
        /// </summary>
        void AddDisposablePageSealInfo(int page, int xPos, int yPos, int width, int height, string sealImageBase64);

        void ClearDisposablePageSealInfo();

        int DisposableSealSign(string savePath);

        bool SetOriginalPointLocation(int originalPointLocation);

        void SetSignGMDataWithHashSM3CallBack(IntPtr callbackPtr, IntPtr context);

        void UseGMSignature();

        void SetSignCallBack(IntPtr callbackPtr, IntPtr callbackPtrContext);
    }

    /// <summary>
    /// StdCall matches the calling convention the native side uses for these pointers; a function
    /// pointer made from one of these delegates stays valid only while the delegate object is
    /// reachable, so its owner must hold a reference for as long as native code may call it.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
	public delegate int SignDataCallbackDelegate(IntPtr certHandle, byte[] tbs, int tbslen, out IntPtr signature, out int signatureLen);

    /// <summary>
    /// Here the hash arrives as a raw IntPtr with its length in hashLen, so the callback must copy
    /// hashLen bytes itself; the signature goes back as an unmanaged pointer plus length, which the
    /// native caller reads after the callback returns.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate int SignTbsCallbackDelegate(IntPtr context, IntPtr certHandle, Int32 algo, IntPtr param, IntPtr hash, Int32 hashLen, out IntPtr signature, out Int32 signatureLen);

    /// <summary>
    /// SizeParamIndex counts from zero (context, certHandle, algo, param, hash, hashLen), so the
    /// marshaler sizes the hash array from hashLen; for example, hashLen 32 yields a 32-byte
    /// managed array.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate int SignHashCallbackDelegate(IntPtr context,
			IntPtr certHandle, Int32 algo, IntPtr param, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 5)] Byte[] hash, Int32 hashLen, out IntPtr signature, out Int32 signatureLen);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate int SignGMDataWithSM3HashCallbackDelegate(IntPtr context,
		Byte[] hash, Int32 hashLen, out IntPtr signature, out Int32 signatureLen);
}
