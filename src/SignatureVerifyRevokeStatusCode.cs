namespace TalmeVio
{
    /// <summary>
    /// Revocation status of a certificate as the verifier reports it: 1 normal, 2 revoked, 3 unknown,
    /// -1 error.
    /// </summary>
    static class SignatureVerifyRevokeStatusCode
    {
        public const int UNKNOW = 3;
    }
}
