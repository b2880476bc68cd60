/*
 * Declares the COM-facing contracts of a PDF signing component: a creator that loads a document
 * and certificate and places signatures or seals, a detector and a verifier that report on
 * signature fields, a field-info view shared by both, and a utility set for seal images, files and
 * incremental seal data. The creator's setters carry the document, certificate, timestamp and
 * appearance options, because the signing calls themselves take only a save path, placement and
 * text or image. The detector and the verifier both hand back ISignatureFieldInfo, which callers
 * then query by field index. SignatureField is hidden from COM and carries the same per-field
 * values the info getters return.
 */
using System;
using System.Runtime.InteropServices;

namespace TalmeVio
{

    /** 每个域的信息 */
    [ComVisible(false)]
    public struct SignatureField
    {
        public int pageNum;
        public string name;
        public float xPos;
        public float yPos;
        public float width;
        public float height;
        public string reason;
        /// <summary>
        /// Offsets are ints, so a byte range cannot describe positions past 2,147,483,647 bytes.
        /// </summary>
        public int[] byteRange;
    }

    /// <summary>
    /// The Guid fixes the interface ID that registered COM clients bind to. InterfaceIsDual exposes
    /// both a vtable and IDispatch, so reordering, inserting or removing members shifts vtable
    /// slots and breaks early-bound clients.
    /// </summary>
    [Guid("8E928370-D03B-47FB-823E-2E8D0A36E162")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ISignatureCreator
    {
        string SelectCert(string issuersName, int flags); //证书选择
        string SelectCertEx(string issuersName, int flags); //证书选择
        bool SetSignCert(String certEncode, String hashAlgo, string pwd);
        /// <summary>
        /// Takes a native certificate handle instead of SetSignCert's encoded string. IntPtr is
        /// pointer-sized, so its width follows the process bitness.
        /// </summary>
        bool SetSignCertHandle(IntPtr certHandle, String hashAlgo, string pwd);
        /// <summary>
        /// SetSignPDF, SetSignPDFBytes and SetSignPDFBase64 are three ways to supply the source
        /// document (path, raw bytes or base64 text), each with a pwd alongside.
        /// </summary>
        void SetSignPDF(string path, string pwd);
        void SetSignPDFBytes(byte[] pdfIn, string pwd);
        void SetSignPDFBase64(string pdfBase64, string pwd);
        void Close();
        /// <summary>
        /// Takes a hash algorithm separately from the one given to SetSignCert, so the timestamp
        /// request can name its own.
        /// </summary>
        void SetTSAUrl(string url, string user, string pwd, String hashAlgo);

        // 签名图片相关接口
        void SetVisible(bool isVisible);
        void SetCustText(String text);
        void SetReason(String reason);
        void SetLocation(String location);
        void SetBackGroundTextFontSize(Int32 fontsize);
        void SetBackGroundTextFontPath(String fontPath);
        void SetBackGroundText(String text);
        void SetBackGroundTextHeightPercentage(float percentage);
        void SetBackGroundTextWidthPercentage(float percentage);
        /// <summary>
        /// SetCRLUrl and SetOCSPUrl each take one address for the signing certificate and one for
        /// the CA certificate; SetRevInfoIncludeFlag takes a separate flag.
        /// </summary>
        void SetCRLUrl(string signCertCrlUrl, string caCertCrlUrl);
        void SetOCSPUrl(string signCertOcspUrl, string caCertOcspUrl);
        void SetRevInfoIncludeFlag(bool isIncluded);


        //文档绝对访问
        int GetPagesCount();
        float GetPageHeight(int pageNumber);
        float GetPageWidth(int pageNumber);
        int GetPageRotate(int pageNumber);


        //pdf签名位置定位
        int SignPosition(string savePath,
        int pageNum, int xPos, int yPos, int width, int height,
        string fieldName, string text);

        //pdf印章位置定位
        int SealPosition(string savePath, int pageNum, int xPos, int yPos, int width, int height,
         string fieldName, string image);

        // pdf域签名
        int SignField(string savePath, string fieldName, string text);





        //pdf关键字签名
        //width =height=0使用图片原始宽高
        int SignKeyWord(string savePath, string keyWord, int startPage, int endPage, int keyWordIndex, int width, int height, int offsetX, int offsetY, string text);
        //width =height=0使用图片原始宽高
        int SealKeyWord(string savePath, string keyWord, int startPage, int endPage, int keyWordIndex, int width, int height, int offsetX, int offsetY, string image);

        // pdf印章域盖章
        int SealField(string savePath, string fieldName, string image);




        // 上次签名的签名结果
        string GetLastSignPDFBase64();
        /// <summary>
        /// Byte-array counterpart of GetLastSignPDFBase64; both read the outcome of the previous
        /// signing call, so they depend on state the creator keeps between calls.
        /// </summary>
        byte[] GetLastSignBytes();
        //获取错误信息
        string GetErrorMsg();

        void SetAllowCertType(string allowCertType);

        /// <summary>
        /// Unlike the position, field and keyword signing methods, which return an int, the image
        /// methods return the resulting data as bytes or a string.
        /// </summary>
        byte[] addImage(string fileName, byte[] Imagedata, int pageNumber, int x, int y, int w, int h);
        string addImageFromBase64(string fileName, string Imagebase64, int pageNumber, int x, int y, int w, int h);
        /// <summary>
        /// Takes the whole PDF as base64 plus a page range and a password, rather than a file name
        /// and a single page.
        /// </summary>
        string addImageFromBase64Ex(string pdfFileBase64,  string imageBase64,  int startPage, int endPage,  int xPos, int yPos,  int width, int  height,  string password);
        void setLogOutDir(string logOutDir);
        /// <summary>
        /// Both across-page seal variants take a base64 image and a page range.
        /// SetAcorssPageSealSignatureEnable and SetAcrossPageMinWidth are separate setters in the
        /// same group.
        /// </summary>
        int AcrossPageSealSignatureAllPage(string savePath, int startPage, int endPage, int xPos, int yPos, int mode, string imageBase64, int width, int height);
        int AcrossPageSeal(String savePath, int startPage, int endPage, int xPos, int yPos, int signaturePageNumber, string sealImageBase64, int originalSignatureWidth, int originalSignatureHeight);
        void SetAcorssPageSealSignatureEnable(bool param);

        //批量盖章
        int BatchSeal(string savePath, int startPage, int endPage, int signaturePage, int xPos, int yPos, int width, int height, string image);
        /// <summary>
        /// Overload taking an explicit page list instead of a start/end range. When COM interop
        /// exports a type library, overloads receive decorated names such as BatchSeal_2, so
        /// late-bound callers must use those names.
        /// </summary>
        int BatchSeal(string savePath, int[] pages, int signaturePage, int xPos, int yPos, int width, int height, string image);
        //批量签名
        int BatchSign(string savePath, int startPage, int endPage, int signaturePage, int xPos, int yPos, int width, int height, string text);
        void SetBatchSealSignatureEnable(bool param);

        void SetAcrossPageMinWidth(int width);
        void SetProxyConfig(string host, int port);

        //只获取签名数据
        string GetSignatureDataBase64();

        //图片设置左，中，右
        void SetBackGroundTextHorizontalAlignment(int alignment);

        //图片内容是否可见
        void SetBackGroundCertSignerNameVisible(bool isVisible);
        /// <summary>
        /// Same pattern as the signer-name setter: one boolean per certificate subject attribute
        /// named in the method.
        /// </summary>
        void SetBackGroundCertSubjectCVisible(bool isVisible);
        void SetBackGroundCertSubjectSTVisible(bool isVisible);
        void SetBackGroundCertSubjectLVisible(bool isVisible);
        void SetBackGroundCertSubjectOVisible(bool isVisible);
        void SetBackGroundCertSubjectOUVisible(bool isVisible);
        void SetBackGroundCertSubjectCNVisible(bool isVisible);
        //显示时间信息
        void SetBackGroundTextTimeVisible(bool isVisible);
        //时间格式设置
        void SetBackGroundTextTimeFormat(int format);

        //设置签名后，是否自动刷新文档
        Boolean IsReloadDocAfterSig();
        /// <summary>
        /// Takes an int while IsReloadDocAfterSig returns a Boolean; these declarations do not show
        /// how the int maps to the flag.
        /// </summary>
        void SetReloadDocAfterSig(int reload);

        //自动调整文本大小
        void SetBackGroundAutoFixTextFontSize(bool autoFix);
        //左边文本大小
        void SetBackGroundLeftSizeTextFontSize(int fontsize);
        //右边文本大小
        void SetBackGroundRightSizeTextFontSize(int fontsize);

        //增量盖章，检查文件是否有变化 bPath== true源文件是路径， bPath == false 源文件是base64编码
        bool UseMergeSealModel(string mergeFile, bool bPath);

        //增量盖章，获取上一次增量盖章保存信息(get 返回加密数据 set 解析数据)
        string GetMergeSealIncrementInfo();

        //增量盖章，增加需要增量盖章的文件， bPath== true 源文件是路径， bPath == false 源文件是base64编码
        bool AddMergeSealIncrementInfo(string file, bool bPath, string saveFile, string sealInfo);

        //设置旋转角度，以90度递增支持 0 90 180 270 这四个角度
        bool SetRotation(int rotation);
    }


    /**
        获取签名域信息的借口
    */
    [Guid("A3043D73-9465-4A81-9705-24305484EEE7")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ISignatureDetector
    {
        /// <summary>
        /// Returns field info for a document given by path (or by bytes in the next method).
        /// Callers then use GetSignFieldCount to bound the fieldNum they pass to the per-field
        /// getters.
        /// </summary>
        ISignatureFieldInfo GetSignatureFieldInfo(string path, string pwd);
        ISignatureFieldInfo GetSignatureFieldInfoFromBinary(byte[] fileBytes, string pwd);
    }

    /**
        获取签名域信息的接口
    */
    [Guid("F0892648-02A0-424D-BDAC-1311F2B4626B")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ISignatureFieldInfo
    {
        /// <summary>
        /// The setter is ComVisible(false), so COM clients see ErrorCode as read-only while .NET
        /// code can still assign it.
        /// </summary>
        int ErrorCode { get; [ComVisible(false)] set; }

        int GetSignFieldCount(); //获取pdf文件中签名域的个数。

        int GetSignFieldPageNum(int fieldNum);  //获取指定签名域所在的页数，从0开始。

        string GetSignFieldName(int fieldNum);  //获取指定签名域的名称。

        float GetXPosition(int fieldNum);   //获取指定签名域的x位置。

        float GetYPosition(int fieldNum);   //获取指定签名域的y位置。

        float GetWidth(int fieldNum);       //获取指定签名域的宽度。

        float GetHeight(int fieldNum);      //获取指定签名域的高度。

        string GetReason(int fieldNum);     //获取指定签名域的签名原因。

        /// <summary>
        /// Returns the whole array for one field, so a caller gets every offset at once rather than
        /// one per call.
        /// </summary>
        int[] GetByteRange(int fieldNum);     //获取指定签名域的字节范围。
    }

    /**
        验签的借口
    */
    [Guid("2650B8BD-F7BB-4050-9FBD-4B781A977AA2")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ISignatureVerifier
    {
        void SetVerifyPDF(string path, string pwd);

        /// <summary>
        /// Byte-array alternative to SetVerifyPDF; both take pwd.
        /// </summary>
        void SetVerifyPDFBytes(byte[] pdfIn, string pwd);
        void Close();

        int GetSignaturesCount(); //获取文档中的签名或签章域的个数（签名域+个人印章域+公章域）

        string GetSignFieldName(int fieldNum); //获取第 fieldNum 个的签名或签章域域的名称


        //获取第 index 个签名对应的签字之前的PDF文档
        byte[] getPDFbeforeSign(int index);
        void setOnlineGetRevInfo(int value);

        //验证第 fieldNum（1，2，3...）个签名或签章域是否有效。
        //level 0:未验证、1:验证完整性 2:验证证书、证书链（注意是用的系统信任机构完成链校验）3:验证吊销状态、时间戳（同时验证证书、证书链）
        int VerifySignatureByNum(int fieldNum, int level);


        //验证文档中所有签名或签章域是否全部有效。
        //level 0:未验证、1:验证完整性 2:验证证书、证书链（ 注意是用的系统信任机构完成链校验）3:验证吊销状态、时间戳（同时验证证书、证书链）
        int VerifyAllSignatures(int level);

        /// <summary>
        /// These getters take no field index, so which signature they describe depends on state the
        /// verifier holds, not on their arguments.
        /// </summary>
        string GetReason(); //获取签名原因。

        string GetLocation();   //获取签名地址。

        string GetHashAlgorithm();  //获取签名算法。

        string GetSignName();   //获取签名者

        string GetSignCert(); //获取签名证书。

        /// <summary>
        /// The format string is passed in by the caller, so the text layout of the returned date is
        /// chosen by the caller.
        /// </summary>
        string GetSignDate(string format); //获取签名时间

        //获取符合RFC 3161规范的二进制时间戳。
        //如果签名文档未加盖时间戳、时间戳粗验失败，返回的数据值为空。
        string GetTimestampToken();

        //设定验证时间戳的等级
        // 0：读取文档中保存的时间戳，如没有则读取系统时间
        // 1：读取签名中包含的时间戳
        // 2：使用外部时间戳服务器获取时间戳
        bool SetTimestampVerifyLevel(int level);

        //判断时间戳验证是否有效
        bool IsTimestampValid();

        //是否包含时间戳
        bool hasTimestamp();

        string GetTimestampDate(string format); //获取签名时间戳时间

        //在线从国密最新版CA在线验证签名证书链的OCSP和CRL服务地址
        string GetOCSP(); //获取OCSP服务地址
        int GetCRLCount();  //获取CRL地址数目
        /// <summary>
        /// num indexes the addresses counted by GetCRLCount.
        /// </summary>
        string GetCRL(int num);   //获取指定的CRL地址

        //获取签发证书描述的访问具体吊销状态信息的解析服务器URL
        int GetRevokeStatus();

        //是否包含吊销信息
        bool hasRevokeInfo();

        //获取错误信息
        string GetErrorMsg();

        /// <summary>
        /// These four results are exposed as get-only properties, so COM clients can read them but
        /// not set them.
        /// </summary>
        int fileIntegrityVerfiy { get; } //验证文件完整性
        int revokeVerifyOnline { get; }  //在线吊销验证
        int signCertPathBuild { get; }   //签名证书链
        int tsaCertPathBuild { get; }    //时间戳证书链

        bool acrossPageSealSupported { get; }
        bool batchSealSupported { get; }

        void SetProxyConfig(string host, int port);

        void SetCRLUrl(string signCertCrlUrl, string caCertCrlUrl);

        void SetOCSPUrl(string signCertOcspUrl, string caCertOcspUrl);

        void SetUseSignedDataStandardTransform(bool bUse);

        /// <summary>
        /// Parameterless, unlike ISignatureDetector's versions: it reports on the document already
        /// loaded into the verifier.
        /// </summary>
        ISignatureFieldInfo GetSignatureFieldInfo();

        //获取签名----用于二次签名的creator
        SignatureCreator GetSignatureCreatorForShareDocument();

        int GetSubFilterFormat();

        /// <summary>
        /// Returns a string encoding, in the same way the other certificate and image getters on
        /// these interfaces return base64 text.
        /// </summary>
        string GetSESealEncode();
    }


    [Guid("7EAB4754-FE54-4cb5-93CB-EBC4552EEFFF")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IUtilTool
    {
        //获取签章图片（根据查到的证书后台匹配出来的签章，默认缩放比例1.0）
        byte[] GetImageFromDevicByCert(string Base64certEncode);
        /// <summary>
        /// Overload adding a zoom factor; the one-argument form uses the default scale stated
        /// above. As with BatchSeal, late-bound COM callers see this overload under a decorated
        /// name.
        /// </summary>
        byte[] GetImageFromDevicByCert(string Base64certEncode, float zoom);
        string GetBase64ImgFromDevByCert(string Base64certEncode);

        string GetBase64ImgFrmDevByCert(string Base64certEncode);

        string GetBase64ImgFromDevByCert(string Base64certEncode, float zoom);

        int GetSignaturesCount(string fileName);         //查询COMPDF签名个数
        string GetSignCertBase64Encode(string fileName, int fieldIndex);      //提取COMPDF签名证书
        /// <summary>
        /// Overload selecting the field by name instead of by index; it has the same decorated-name
        /// consequence for COM callers.
        /// </summary>
        string GetSignCertBase64Encode(string fileName, string fieldName);   //提取COMPDF签名证书
        /// <summary>
        /// Returns a long rather than a bool or a string, unlike most other members here.
        /// </summary>
        long ExportCert(string savePath, string certBase64Encode);            //导出证书
        string GetCertEncode(string fileName); //获取签章证书
        string DownloadFile(string url, string path);               //下载接口，结果写指定路径   
        string UploadFile(string url, string path);                 //上传接口

        void ClearTempFile();                                       //清除临时文件
        long Html2Pdf(string htmlFile, string pdfFile, string fontName); //转换html成pdf
        void ClearSignatureField(string filePath, string savePath, string fieldName);

        //获取TD码图片
        //返回图片base64编码,TDCodeString 需要生成的内容
        string GenerateTDCodeBase64(string TDCodeString);
        //提供设置Cookie的接口，接口调用兼容失败时再用，但安全性需要保证
        void SetCookie(string cookie);
        string GetVersion();

        //获取签章base64
        string GetSignSealBase64(string filePath, string filePassword, string signatureFieldName);

        //初始化增量印章信息
        void InitMergeSealInfo();

        //增量盖章，增加一个需要盖章的信息
        bool AddMergeSealItemInfo(string sealInfo);
        //生成增量印章信息的字串
        string CreateMergeSealSerializableInfo();
        //验证的文件 bpath == true 源文件是路径， bpath == false 源文件是base64编码
        string AppendMergeSealSerializableInfo(string mergeFile, bool bPath, string sealInfo);
        //获取错误信息
        string GetErrorMsg();

        //追加印章信息的印章--itemInfo
        string AppendMergeSealSerializableWithSealItemInfo(string serialData, string ItemInfo);

        //追加印章信息的印章--增量印章
        string AppendMergeSealSerializableWithSealSerializableInfo(string serialData1, string serialData2);

        //删除文件
        bool DeleteFile(string fileName);

        //复制文件
        bool CopyFile(string srcName, string destName, bool overwrite);

        //创建随机文件
        string GetRandomTempFileName(string fileName);

        //增量印章
        bool AppendMergeSealSerializableInfoUsePath(string mergeFile, bool bPath, string sealInfo, string savePath);
    }
}
