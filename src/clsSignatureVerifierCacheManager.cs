/*
 * Keeps an in-memory list of signature verification results, so a signature whose byte range,
 * verification level and signature value match an earlier entry can reuse the stored outcome.
 * AddCacheItem builds an entry from the individual check results and appends it. CheckHitCache
 * scans the entries in insertion order and returns the first one that CheckHit accepts, and
 * ClearDatas empties the list. Entries are returned by reference, so filling in fields on a
 * returned entry changes what later hits see.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalmeVio
{
    /// <summary>
    /// One cached verification result; the lookup key is m_byteRange, m_verifyLevel and
    /// m_signatureValueHexString, and the remaining fields are the stored outcome.
    /// </summary>
    class SignatureFieldVerifyItemCache
    {
        public int m_verifyLevel = 0;
        public int m_fileIntegrityVerfiy = 0;
        public int m_revokeVerifyOnline = 0;
        public int m_signCertPathBuild = 0;
        public int m_signCertCARevokeStatus = 0;
        public int m_tsaCertPathBuild = 0;
        public int m_tsaCertRevokeStatus = 0;
        public int m_tsaCertCARevokeStatus = 0;
        public int m_ocspCertPathBuild = 0;
        public int m_ocspCertReoveStatus = 0;
        public int m_ocspCertCAReoveStatus = 0;
        public string m_seseal_encode;//印章编码
        public int    m_subFilter_format;       //签名数据是什么类型的，ses盖章时用ses签名还是用PKCS7签名
        public DateTime m_seseal_signtime;//java中的calendar
        public int m_verifyRes = 0;//验签结果
        /// <summary>
        /// Null until AddCacheItem copies the caller's four values into it.
        /// </summary>
        public int[] m_byteRange = null;
        public bool m_bMergeSeal = false;//是否是归并章
        public string m_MergeSealAttrJson = "";
        /// <summary>
        /// Hex form of the signature value, compared as a string so the key does not depend on the
        /// COSString instance.
        /// </summary>
        public string m_signatureValueHexString;
        //签名属性：命中缓存时恢复，供 GetSignCert、GetHashAlgorithm、时间戳和吊销信息等函数读取
        public string m_signCertEncode;
        /// <summary>
        /// AddCacheItem does not set this or the fields below, so they keep their defaults (null,
        /// false, 0) unless a caller assigns them on the returned entry.
        /// </summary>
        public string m_hashAlgo;
        public bool m_hasTimeStamp;
        public bool m_timeStampValid;
        public string m_timeStampToken;
        public string m_tsaCertEncode;
        /// <summary>
        /// Nullable, so an entry can record that no time stamp time is known.
        /// </summary>
        public DateTime? m_timeStampTime;
        public bool m_hasRevokeInfo;
        public int m_revokeStatus;
        /// <summary>
        /// Requires a non-null byteRange and signatureValue, since both are dereferenced. The
        /// integer comparisons come first, so the hex conversion only runs when the range and level
        /// already match.
        /// </summary>
        public bool CheckHit(int verifyLevel, int[] byteRange, org.apache.pdfbox.cos.COSString signatureValue)
        {
            if (byteRange.Length != 4)
                return false;
            if (byteRange[0] != m_byteRange[0] || byteRange[1] != m_byteRange[1] || byteRange[2] != m_byteRange[2] || byteRange[3] != m_byteRange[3])
                return false;

            if (verifyLevel != m_verifyLevel)
                return false;

            String tempString = signatureValue.toHexString();
            if (tempString != m_signatureValueHexString)
                return false;
            return true;
        }
    }
    class SignatureVerifierCacheManager
    {
        private List<SignatureFieldVerifyItemCache> m_signatureItemCacheList = new List<SignatureFieldVerifyItemCache>();
        public SignatureVerifierCacheManager()
        {
        }

        /// <summary>
        /// Linear scan in insertion order; returns null on a miss. Because AddCacheItem does not
        /// check for duplicates, the earliest matching entry wins when several share a key.
        /// </summary>
        public SignatureFieldVerifyItemCache CheckHitCache(int verifyLevel, int[] byteRange, org.apache.pdfbox.cos.COSString signatureValue)
        {
            int count = m_signatureItemCacheList.Count();
            for (int i = 0; i < count; i++)
            {
                SignatureFieldVerifyItemCache tempCache = m_signatureItemCacheList[i];
                if (tempCache.CheckHit(verifyLevel, byteRange, signatureValue))
                    return tempCache;
            }
            return null;
        }

        /// <summary>
        /// Stores a verification result and returns the stored entry. The call is silently ignored
        /// (null) when the byteRange is not exactly four values or the signature value is null, so
        /// CheckHit can rely on m_byteRange holding four entries.
        /// </summary>
        public SignatureFieldVerifyItemCache AddCacheItem(int verifyRes, int verifyLevel, int[] byteRange, org.apache.pdfbox.cos.COSString signatureValue,
            int fileIntegrityVerfiy, int revokeVerifyOnline, int signCertPathBuild, int signCertCARevokeStatus,
            int tsaCertPathBuild, int tsaCertRevokeStatus, int tsaCertCARevokeStatus, int ocspCertPathBuild, int ocspCertReoveStatus,
            int ocspCertCAReoveStatus, string seseal_encode, int subFilter_format,DateTime seseal_signtime, bool bMerge,string mergeJson)
        {
            if (byteRange == null || byteRange.Length != 4)
            {
                return null;
            }
            if (signatureValue == null)
            {
                return null;
            }
            SignatureFieldVerifyItemCache tempCache = new SignatureFieldVerifyItemCache();
            tempCache.m_fileIntegrityVerfiy = fileIntegrityVerfiy;
            tempCache.m_revokeVerifyOnline = revokeVerifyOnline;
            tempCache.m_signCertPathBuild = signCertPathBuild;
            tempCache.m_signCertCARevokeStatus = signCertCARevokeStatus;
            tempCache.m_tsaCertPathBuild = tsaCertPathBuild;
            tempCache.m_tsaCertRevokeStatus = tsaCertRevokeStatus;
            tempCache.m_tsaCertCARevokeStatus = tsaCertCARevokeStatus;
            tempCache.m_ocspCertPathBuild = ocspCertPathBuild;
            tempCache.m_ocspCertReoveStatus = ocspCertReoveStatus;
            tempCache.m_ocspCertCAReoveStatus = ocspCertCAReoveStatus;
            tempCache.m_verifyRes = verifyRes;
            tempCache.m_verifyLevel = verifyLevel;
            // Copied into a new array so later changes to the caller's byteRange cannot alter the
            // stored key.
            tempCache.m_byteRange = new int[4];
            tempCache.m_byteRange[0] = byteRange[0];
            tempCache.m_byteRange[1] = byteRange[1];
            tempCache.m_byteRange[2] = byteRange[2];
            tempCache.m_byteRange[3] = byteRange[3];
            tempCache.m_signatureValueHexString = signatureValue.toHexString();
            tempCache.m_seseal_encode = seseal_encode;
            tempCache.m_subFilter_format = subFilter_format;
            tempCache.m_seseal_signtime = seseal_signtime;
            tempCache.m_seseal_signtime = seseal_signtime;
            tempCache.m_bMergeSeal = bMerge;
            tempCache.m_MergeSealAttrJson = mergeJson;

            // Appended even if an equal key is already cached.
            m_signatureItemCacheList.Add(tempCache);
            return tempCache;
        }
        /// <summary>
        /// Drops every entry; CheckHitCache then returns null until new results are added.
        /// </summary>
        public void ClearDatas()
        {
            m_signatureItemCacheList.Clear();
        }
    }
}
