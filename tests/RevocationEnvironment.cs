using System;
using System.Diagnostics;
using System.IO;

namespace TalmeVio.Tests
{
    // The local TSA/CRL/OCSP servers (stubs/servers) for the CA of TestEnvironment, started once per test run:
    // Good answers with the RSA signer's certificate valid, Revoked with it revoked (two databases of one CA).
    // Each is "http://127.0.0.1:<port>"; append /tsa, /crl or /ocsp. The servers end with the test run.
    public sealed class RevocationEnvironment
    {
        static readonly Lazy<RevocationEnvironment> instance = new Lazy<RevocationEnvironment>(() => new RevocationEnvironment());
        public static RevocationEnvironment Instance => instance.Value;

        public string Good { get; }
        public string Revoked { get; }

        RevocationEnvironment()
        {
            TestEnvironment env = TestEnvironment.Instance;
            Good = Start(env, "valid");
            Revoked = Start(env, "revoke");
        }

        static string Start(TestEnvironment env, string state)
        {
            string ca = Path.Combine(env.ProjectDir, "stubs", "servers", "ca.sh");
            string dir = Path.Combine(env.Root, "servers-" + state);
            TestEnvironment.Run("bash", $"\"{ca}\" init \"{dir}\" \"{env.CaCert}\" \"{env.CaKey}\"");
            TestEnvironment.Run("bash", $"\"{ca}\" {state} \"{dir}\" \"{env.RsaCert}\"");
            int self = Process.GetCurrentProcess().Id;   // the server ends with the test run
            return "http://127.0.0.1:" + TestEnvironment.Run("bash", $"\"{ca}\" start \"{dir}\" 0 {self}").Trim();
        }
    }
}
