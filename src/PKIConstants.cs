namespace TalmeVio
{
    /// <summary>
    /// Numbers that WELTANO_CRYPTO takes and returns, under the names ExternalSignatureCreator uses.
    /// </summary>
    static class PKIConstants
    {
        /// <summary>Result of a WELTANO_CRYPTO call.</summary>
        public enum NRET
        {
            NRET_OK = 1
        }

        public enum NBOOL
        {
            TRUE = 1
        }

        /// <summary>Integer attributes of a signed-data handle (WeltanoPKIMsgSignedDataSetIntegerAttribute).</summary>
        public enum WELTANO_SIGNEDDATA_ATTR
        {
            WELTANO_SIGNEDDATA_ATTR_ATTACHMENT = 2,
            WELTANO_SIGNEDDATA_ATTR_DATASIGN_ALGO = 3
        }

        /// <summary>Digest algorithms of the DATASIGN_ALGO attribute.</summary>
        public enum NID_DEFINE
        {
            NID_OID_sha1 = 2,
            NID_OID_sha224 = 3,
            NID_OID_sha256 = 4,
            NID_OID_sha384 = 5,
            NID_OID_sha512 = 6,
            NID_OID_sm3 = 25
        }
    }
}
