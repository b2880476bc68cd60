/*
 * Declares the COM contract for checking signatures in a loaded PDF. A caller loads a document
 * with SetVerifyPDF or SetVerifyPDFBytes, counts and names its fields, then verifies one field or
 * all of them at a given level. Detail getters such as GetReason, GetSignCert and the timestamp
 * and revocation queries take no field index, so they have no means of choosing a signature
 * themselves. The read-only properties likewise report status without arguments.
 */
using System.Runtime.InteropServices;

namespace TalmeVio
{
    [Guid("2650B8BD-F7BB-4050-9FBD-4B781A977AA2")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ISignatureVerifier
    {
        void SetVerifyPDF(string path, string pwd);
        void SetVerifyPDFBytes(byte[] pdfIn, string pwd);
        void Close();
        int GetSignaturesCount();
        string GetSignFieldName(int fieldNum);
        byte[] getPDFbeforeSign(int index);
        void setOnlineGetRevInfo(int value);

        int VerifySignatureByNum(int fieldNum, int level);
        int VerifyAllSignatures(int level);

        string GetReason();
        string GetLocation();
        string GetHashAlgorithm();
        string GetSignName();
        string GetSignCert();
        string GetSignDate(string format);
        string GetTimestampToken();
        bool SetTimestampVerifyLevel(int level);
        bool IsTimestampValid();
        bool hasTimestamp();
        string GetTimestampDate(string format);
        string GetOCSP();
        int GetCRLCount();
        string GetCRL(int num);
        int GetRevokeStatus();
        bool hasRevokeInfo();
        string GetErrorMsg();
        int fileIntegrityVerfiy { get; }
        int revokeVerifyOnline { get; }

        int signCertPathBuild { get; }
        int tsaCertPathBuild { get; }

        bool acrossPageSealSupported { get; }
        bool batchSealSupported { get; }
        void SetProxyConfig(string host,int port);

        /// <summary>
        /// These take the same parameter shapes as SetProxyConfig, SetCRLUrl and SetOCSPUrl on
        /// ISignatureCreator.
        /// </summary>
        void SetCRLUrl(string signCertCrlUrl,string caCertCrlUrl);
        void SetOCSPUrl(string signCertOcspUrl,string caCertOcspUrl);
        void SetUseSignedDataStandardTransform(bool bUse);

        ISignatureFieldInfo GetSignatureFieldInfo();

        /// <summary>
        /// Returns the concrete SignatureCreator type rather than ISignatureCreator, tying this
        /// contract to that class.
        /// </summary>
        SignatureCreator GetSignatureCreatorForShareDocument();
        int GetSubFilterFormat();
        string GetSESealEncode();
        string GetTimeStampSignCert();
    }
}
