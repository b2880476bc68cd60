/*
 * Exposes PDF seal signing to COM clients: a caller sets the signing parameters, then asks for a
 * seal either on a named signature field or at a page position. Both signing paths pick a
 * certificate through the shared SignatureCreator, push the stored hash algorithm, file paths,
 * revocation flag and timestamp settings into it, fetch the seal image linked to that certificate,
 * and then let the creator write the signed output file. The creator is made lazily by any setup
 * method, so one setup call must come before signing. Failures return an ErrorCodes value and
 * leave a message for GetErrorMsg.
 */
using System;
using System.Runtime.InteropServices;

namespace TalmeVio
{
    /// <summary>
    /// Fixed COM identity: the GUID and ProgId let COM clients create this class, and
    /// ClassInterfaceType.None exposes only the members of the implemented interfaces.
    /// </summary>
    [Guid("68C97B1F-DFF0-4116-B728-967EFF80C12F")]
    [ClassInterface(ClassInterfaceType.None)]
    [ProgId("Weltano.PDFAutoSign")]
    public class PDFAutoSign : IPDFAutoSign, IObjectSafety
    {
        /// <summary>
        /// Result codes returned by the signing methods, mapped onto the shared ErrorCodes values
        /// so COM callers can compare them directly.
        /// </summary>
        private const long SignSucceeded = ErrorCodes.ERRCODE_SUCCEEDED;
        private const long SignFailed = ErrorCodes.ERRCODE_FAILED;
        private const long SignFilePathError = ErrorCodes.ERRCODE_NOFILENAME;
        private const long SignImageError = ErrorCodes.ERRCODE_NOIMAGE;

        /// <summary>
        /// Holds the last failure text. Success paths never reset it, so after a success it may
        /// still show an earlier error, and it is null before any failure.
        /// </summary>
        string m_errmsg;

        /// <summary>
        /// Parameters stored by the SetSignParameter methods and read at signing time. The
        /// empty-string defaults make the IsNullOrEmpty checks treat unset paths as missing.
        /// </summary>
        string m_hashAlgo;
        string m_srcFile;
        string m_destFile;
        int m_renderMode;
        bool m_isBGImage;
        /// <summary>
        /// Defaults to false. Signing only ever passes true to the creator, so when this is false
        /// the creator keeps its own setting.
        /// </summary>
        bool m_includeRevInfor;

        //时间戳服务器地址
        String m_tsaURL;
        /// <summary>
        /// Timestamp credentials and hash algorithm, passed to SetTSAUrl only when m_tsaURL is
        /// non-empty.
        /// </summary>
        String m_tsaUserName;
        String m_tsaUserPwd;
        String m_tsaHashAlgo;

        /// <summary>
        /// Shared creator that carries certificate, file and timestamp state between the
        /// configuration calls and the final seal call. The signing methods refuse to run while it
        /// is null.
        /// </summary>
        SignatureCreator m_creater;

        #region Weltano_SignSeal.dll函数引入

        /// <summary>
        /// Native seal library imports. Names and pictures come back as raw unmanaged pointers plus
        /// lengths, so any caller must marshal and release them itself.
        /// </summary>
        [DllImport("Weltano_SignSeal.dll")]
        internal static extern IntPtr WeltanoSealCreateHandle(IntPtr handle);

        [DllImport("Weltano_SignSeal.dll")]
        internal static extern int WeltanoSealFreeHandle(IntPtr handle);

        [DllImport("Weltano_SignSeal.dll")]
        internal static extern int WeltanoSealGetCount(IntPtr handle, out int sealCount);

        [DllImport("Weltano_SignSeal.dll")]
        internal static extern int WeltanoSealGetInfor(IntPtr handle, int index, out int sealId, out IntPtr sealName, out int sealNameLen);

        [DllImport("Weltano_SignSeal.dll")]
        internal static extern int WeltanoSealGetPicture(IntPtr handle, int sealId, out IntPtr sealPicture, out int sealPictureLen);

        #endregion

        #region CRYPTO_BASE相关引入函数
        /// <summary>
        /// Device enumeration works through a set handle: get all devices, fetch each by index up
        /// to the reported count, then free the devices and the set.
        /// </summary>
        [DllImport("WELTANO_CRYPTO.dll")]
        internal static extern IntPtr WeltanoPKICryptoGetAllDevices(int type, int flag);

        [DllImport("WELTANO_CRYPTO.dll")]
        internal static extern IntPtr WeltanoPKICryptoGetDevice(IntPtr hDeviceSet, int index);

        [DllImport("WELTANO_CRYPTO.dll")]
        internal static extern int WeltanoPKICryptoGetDeviceCount(IntPtr hDeviceSet);

        [DllImport("WELTANO_CRYPTO.dll")]
        internal static extern int WeltanoPKICryptoFreeDevices(IntPtr hDeviceSet);

        [DllImport("WELTANO_CRYPTO.dll")]
        internal static extern int WeltanoPKICryptoFreeDevice(IntPtr hDevice);

        [DllImport("WELTANO_CRYPTO.dll")]
        private static extern int WeltanoPKICryptoGetType(IntPtr hDevice);

        [DllImport("WELTANO_CRYPTO.dll")]
        private static extern int WeltanoPKICryptoGetSerialNumber(IntPtr hDevice, out IntPtr sn);

        /// <summary>
        /// The serial number is passed as a byte array marshaled as a pointer to its first element.
        /// </summary>
        [DllImport("WELTANO_CRYPTO.dll")]
        private static extern int WeltanoPKICryptoFindDevice(int type, [MarshalAs(UnmanagedType.LPArray)] byte[] sn, int flag, out IntPtr hDevice);

        #endregion

        #region 获取签名证书信息相关函数 
        /// <summary>
        /// Certificate access goes from a device to its keypairs, then to each keypair's
        /// certificates by index, and then to attributes or the encoded bytes. Each handle has a
        /// matching Free call.
        /// </summary>
        [DllImport("WELTANO_CRYPTO.dll")]
        internal static extern int WeltanoPKICertGetCertStringAttribute(IntPtr hCert, int attrId, out IntPtr value);
        [DllImport("WELTANO_CRYPTO.dll")]
        internal static extern int WeltanoPKICertGetCertIntegerAttribute(IntPtr hCert, int attrId, out int value);
        [DllImport("WELTANO_CRYPTO.dll")]
        internal static extern int WeltanoPKICertGetCertEncode(IntPtr cert, int flag, out IntPtr buf, out int pbuflen);
        [DllImport("WELTANO_CRYPTO.dll")]
        internal static extern int WeltanoPKICryptoGetKeypairCount(IntPtr hDevice);
        [DllImport("WELTANO_CRYPTO.dll")]
        internal static extern IntPtr WeltanoPKICryptoGetKeypair(IntPtr hDevice, int index);
        [DllImport("WELTANO_CRYPTO.dll")]
        internal static extern int WeltanoPKICryptoFreeKeypair(IntPtr hKeypair);
        [DllImport("WELTANO_CRYPTO.dll")]
        internal static extern int WeltanoPKICryptoGetCertificateCount(IntPtr hKeypair);
        [DllImport("WELTANO_CRYPTO.dll")]
        internal static extern int WeltanoPKICryptoGetCertificate(IntPtr hKeypair, int index, out IntPtr hCertificate);
        [DllImport("WELTANO_CRYPTO.dll")]
        internal static extern int WeltanoPKICertFreeCert(IntPtr hCert);
        #endregion

        /// <summary>
        /// 创建对象
        /// </summary>
        public PDFAutoSign() 
        {
            m_hashAlgo = "";
            m_srcFile = "";
            m_destFile = "";
            m_renderMode = 0;
            m_isBGImage = true;
            m_tsaURL = "";
            m_tsaUserName = "";
            m_tsaUserPwd = "";
            m_tsaHashAlgo = "";
            //自动签章不包括吊销信息
            m_includeRevInfor = false;
        }

        /// <summary>
        /// Returns the same fixed values whatever riid is asked for.
        /// </summary>
        public void GetInterfacceSafyOptions(int riid, out int pdwSupportedOptions, out int pdwEnabledOptions)
        {
            pdwSupportedOptions = 1;
            pdwEnabledOptions = 2;
        }

        /// <summary>
        /// Accepts the requested options and changes no state.
        /// </summary>
        public void SetInterfaceSafetyOptions(int riid, int dwOptionsSetMask, int dwEnabledOptions)
        {
        }

        /// <summary>
        /// 根据签名域自动盖章
        /// </summary>
        /// <param name="fieldName">签名域名称</param>
        public long AutoSignField(int selMode, string fieldName)
        {
            // Certificate selection runs before the file path checks, so a missing path is
            // reported only after a certificate has been chosen.
            if (m_creater == null)
            {
                m_errmsg = FormatErrorMsg.ErrorMsg("Please Call SetSignParameter2 Method First");
                return SignFailed;
            }

            //选择证书
            string encCert = this.m_creater.SelectCert("WELTANO", 1);

            // An empty result means selection failed or was cancelled, and the creator's own
            // message is passed through.
            if (string.IsNullOrEmpty(encCert))
            {
                m_errmsg = m_creater.GetErrorMsg();
                return SignFailed;
            }

            if (String.IsNullOrEmpty(m_srcFile))
            {
                m_errmsg = FormatErrorMsg.ErrorMsg("No Source File");
                return SignFilePathError;
            }
            if (String.IsNullOrEmpty(m_destFile))
            {
                m_errmsg = FormatErrorMsg.ErrorMsg("No Destnation File");
                return SignFilePathError;
            }
            // The certificate must be set on the creator before the PDF and timestamp settings,
            // and the seal call comes last.
            m_creater.SetSignCert(encCert, m_hashAlgo, null);
            m_creater.SetVisible(true);
            if (this.m_includeRevInfor)
            {
                m_creater.SetRevInfoIncludeFlag(true);
            }
            //设置待签名PDF
            if (!String.IsNullOrEmpty(m_srcFile))
            {
                // The second argument is always an empty string here.
                m_creater.SetSignPDF(m_srcFile, "");
            }
            //设置时间戳服务器参数
            if (!String.IsNullOrEmpty(m_tsaURL))
            {
                //方法会进行网络访问，注意时间设置
                m_creater.SetTSAUrl(this.m_tsaURL, this.m_tsaUserName, this.m_tsaUserPwd, m_tsaHashAlgo);
            }

            UtilTool util = new UtilTool();
            //通过证书找到盖章图像印章,转化的base64字符串
            string sealImageBase64 = util.GetBase64ImgFrmDevByCert(encCert);
            if (String.IsNullOrEmpty(sealImageBase64))
            {
                m_errmsg = FormatErrorMsg.ErrorMsg("Failed To Get Image From Device By Certificate");
                return SignImageError;
            }

            //自动签章
            if (m_creater.SealField(m_destFile, fieldName, sealImageBase64) != 0)
            {
                m_errmsg = m_creater.GetErrorMsg();
                return SignFailed;
            }

            return SignSucceeded;
        }

        /// <summary>
        /// 指定坐标盖章签章
        /// </summary>
        /// <param name="pageNum">页码</param>
        /// <param name="xPos">图像左下角相对PDF文件的左下角的横坐标</param>
        /// <param name="yPos">图像左下角相对PDF文件的左下角的纵坐标</param>
        /// <param name="width">盖章图像的宽度</param>
        /// <param name="height">盖章图像的长度</param>
        public long AutoSignPosition(int selMode, int pageNum, int xPos, int yPos, int width, int height)
        {
            if (m_creater == null)
            {
                m_errmsg = FormatErrorMsg.ErrorMsg("Please Call SetSignParameter2 Method First");
                return SignFailed;
            }

            // Page 0 passes this check and coordinates are not checked, but zero or negative width
            // or height fail. For example, width 0 returns SignFailed before any certificate
            // prompt.
            if (pageNum < 0 || width <= 0 || height <= 0)
            {
                m_errmsg = FormatErrorMsg.ErrorMsg("Invalid argument--pageNum");
                return SignFailed;
            }
            //选择证书
            string encCert = this.m_creater.SelectCert("WELTANO", 1);

            if (string.IsNullOrEmpty(encCert))
            {
                m_errmsg = m_creater.GetErrorMsg();
                return SignFailed;
            }

            if (String.IsNullOrEmpty(m_srcFile))
            {
                m_errmsg = FormatErrorMsg.ErrorMsg("No Source File");
                return SignFilePathError;
            }
            if (String.IsNullOrEmpty(m_destFile))
            {
                m_errmsg = FormatErrorMsg.ErrorMsg("No Destnation File");
                return SignFilePathError;
            }
            m_creater.SetSignCert(encCert, m_hashAlgo, null);
            m_creater.SetVisible(true);
            if (this.m_includeRevInfor)
            {
                m_creater.SetRevInfoIncludeFlag(true);
            }
            //设置待签名PDF
            if (!String.IsNullOrEmpty(m_srcFile))
            {
                m_creater.SetSignPDF(m_srcFile, "");
            }
            //设置时间戳服务器参数
            if (!String.IsNullOrEmpty(m_tsaURL))
            {
                //方法会进行网络访问，注意时间设置
                m_creater.SetTSAUrl(this.m_tsaURL, this.m_tsaUserName, this.m_tsaUserPwd, m_tsaHashAlgo);
            }

            // A new field name is made from the local time to the millisecond, "weltano_" plus 17
            // digits, so it is unique only per millisecond.
            var signatureFieldName = "weltano_" + DateTime.Now.ToString("yyyyMMddHHmmssfff");

            UtilTool util = new UtilTool();
            //通过证书找到盖章图像印章,转化的base64字符串
            string sealImageBase64 = util.GetBase64ImgFrmDevByCert(encCert);
            if (String.IsNullOrEmpty(sealImageBase64))
            {
                m_errmsg = FormatErrorMsg.ErrorMsg("Failed To Get Image From Device By Certificate");
                return SignImageError;
            }

            //盖章
            if (m_creater.SealPosition(m_destFile, pageNum, xPos, yPos, width, height, signatureFieldName, sealImageBase64) != 0)
            {
                m_errmsg = m_creater.GetErrorMsg();
                return SignFailed;
            }

            return SignSucceeded;
        }

        public long AutoSignInitialize()
        {
            // Always replaces any existing creator, so settings already pushed into the old one,
            // such as the allowed certificate type, are lost.
            m_creater = new SignatureCreator();

            return SignSucceeded;
        }

        /// <summary>
        /// Stores paths, the hash algorithm and the render options but leaves the revocation and
        /// timestamp fields as they were.
        /// </summary>
        public void SetSignParameter(string hashAlgo, string srcFile, string destFile, int renderMode, bool isBGImage)
        {
            if (m_creater == null)
            {
                m_creater = new SignatureCreator();
            }
            m_hashAlgo = hashAlgo;
            m_srcFile = srcFile;
            m_destFile = destFile;
            m_renderMode = renderMode;
            m_isBGImage = isBGImage;
        }

        /// <summary>
        /// Sets every value that the signing methods read, including the timestamp fields. Passing
        /// an empty tsaURL turns timestamping off for the next sign.
        /// </summary>
        public void SetSignParameter2(string hashAlgo, string srcFile, string destFile, bool revInfoIncludeFlag, string tsaURL, string tsaUsr, string tsaPwd, string tsaHashAlgo)
        {
            if (m_creater == null)
            {
                m_creater = new SignatureCreator();
            }
            m_hashAlgo = hashAlgo;
            m_srcFile = srcFile;
            m_destFile = destFile;
            m_includeRevInfor = revInfoIncludeFlag;
            m_tsaURL = tsaURL;
            m_tsaUserName = tsaUsr;
            m_tsaUserPwd = tsaPwd;
            m_tsaHashAlgo = tsaHashAlgo;
        }

        /// <summary>
        /// 获取错误信息
        /// </summary>
        /// <returns>错误信息</returns>
        public string GetErrorMsg()
        {
            // Returns null if no failure has happened since construction.
            return m_errmsg;
        }

        /// <summary>
        /// 允许筛选证书类型
        /// </summary>
        /// <param name="allowCertType"></param>
        public void SetAllowCertType(string allowCertType)
        {
            // Makes sure a creator exists, so the filter goes onto the same instance that the
            // later signing calls use, unless AutoSignInitialize replaces it.
            if (m_creater == null)
            {
                m_creater = new SignatureCreator();
            }
            m_creater.SetAllowCertType(allowCertType);
        }
    }
}
