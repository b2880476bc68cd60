/*
 * Declares two dual COM interfaces with fixed IDs for signing PDF documents. The first signs by
 * field name or by a box on a page after initialization and parameter setup. The second exposes
 * signing settings as properties, together with calls that choose a certificate, sign, verify, and
 * set the seal image and text font. Dual interfaces can be called both by name through IDispatch
 * and through the vtable.
 */
using System;
using System.Runtime.InteropServices;

namespace TalmeVio
{
    /// <summary>
    /// The GUID is the interface's identity to COM clients; changing it, or the order of the
    /// members, breaks callers that bind through the vtable.
    /// </summary>
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [Guid("58A68B49-DFE0-4670-9CE1-66521D6F8AFA")]
    public interface IPDFAutoSign
    {
        /// <summary>
        /// C# long is 64 bits, so COM clients receive these results as 64-bit integers.
        /// </summary>
        long AutoSignField(int selMode, string fieldName);

        /// <summary>
        /// IPDFSign.SignPosition takes the same page and box arguments but has no selMode.
        /// </summary>
        long AutoSignPosition(int selMode, int pageNum,
          int xPos, int yPos, int width, int height);

        //初始化
        long AutoSignInitialize();

        void SetSignParameter(string hashAlgo, string srcFile, string destFile, int renderMode, bool isBGImage);

        /// <summary>
        /// Takes the same hash algorithm and file names as SetSignParameter. In place of the render
        /// mode and background flag, it takes a revocation-info flag and the tsa-prefixed settings.
        /// </summary>
        void SetSignParameter2(string hashAlgo, string srcFile, string destFile, bool revInfoIncludeFlag,
         string tsaURL, string tsaUsr, string tsaPwd, string tsaHashAlgo);

        /// <summary>
        /// Both interfaces declare GetErrorMsg and SetAllowCertType with the same signatures.
        /// </summary>
        string GetErrorMsg();
        // 设置允许的证书类型
        void SetAllowCertType(string allowCertType);
    }

    /// <summary>
    /// Demostration of integrating the .NET Managed COM service.
    /// </summary>
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [Guid("DF7641AA-EBF3-420F-9371-38D1A6F600C5")]
    public interface IPDFSign
    {
        // 方式
        bool IsCenterOrigin { get; set; }

        // 需要的属性值
        // 哈希算法：Hash Algorithm
        string HashAlgo { get; set; }

        // 新增签名域域名
        string NewFieldName { get; set; }

        // 签名证书
        string SignCertBase64Encode { get; set; }

        // 原始PDF文档
        byte[] SrcByteArray { get; set; }

        // 原始PDF文件名
        string SrcFileName { get; set; }

        // 签名后输出PDF文件名
        string DestFileName { get; set; }

        // 私钥密码
        string DefaultPassword { get; set; }

        // 签名原因
        string Reason { get; set; }

        // 签名地点
        string Location { get; set; }

        // 自定义签名文字
        string CustomText { get; set; }

        // 是否是背景
        bool IsBGImage { get; set; }

        //背景图的缩放比
        float BGImageScale { get; set; }
        // 签名类型
        int RenderMode { get; set; }

        // 签名可见性
        bool Visible { get; set; }

        // 是否验证信用列表
        bool IsVerifyCRL { get; set; }

        // 是否完全服务器端签名
        bool IsServer { get; set; }

        // 服务器端签名密钥路径
        string SeverCertPath { get; set; }

        // 服务器端签名密钥保护密码
        string ServerPassword { get; set; }

        // 序列化后的PDF文件字符串 用于套打场景
        string PdfString { get; set; }

        // TSA时间戳
        string TsaURL { get; set; }

        //选择证书
        long SelectCert(string issuerName, int flags);

        //选择证书
        long SelectCertEx(string issuerName, int flags);

        //静默签名
        long SignField(string fieldName);

        //坐标签名
        long SignPosition(int pageNum,
          int xPos, int yPos, int width, int height);

        //验证选定的域
        long Verify(string fieldName);

        //验证所有域
        long VerifyAllFields();

        //设置签名文章属性
        void SetCustomTextFont(int fontType, int fontSize, int fontStyle,
          string fontColor);

        //图片制章数据
        void SetImage(byte[] sealImage);

        // 错误信息
        string GetErrorMsg();

        // 设置允许的证书类型
        void SetAllowCertType(string allowCertType);
    }
}
