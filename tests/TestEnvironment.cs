using System;
using System.Diagnostics;
using System.IO;

namespace TalmeVio.Tests
{
    // Shared test fixture: a WELTANO_HOME folder for libweltano.so made by stubs/native/make-home.sh (a small
    // RSA CA in trust/ and ca/, devices/TV0001RSA and devices/TV0002SM2 with one PKCS#12 key pair each, PIN
    // 123456, the user store store/my with both and an encryption certificate "TalmeVio Encryption" whose key no
    // device holds, an RSA TSA key in tsa/). Made once per test run; WELTANO_HOME is set.
    public sealed class TestEnvironment
    {
        public const string Pin = "123456";
        public const string RsaSerial = "TV0001RSA", Sm2Serial = "TV0002SM2";
        public const string RsaCN = "TalmeVio RSA Signer", Sm2CN = "TalmeVio SM2 Signer", CaCN = "TalmeVio Test CA",
            EncCN = "TalmeVio Encryption";

        static readonly Lazy<TestEnvironment> instance = new Lazy<TestEnvironment>(() => new TestEnvironment());
        public static TestEnvironment Instance => instance.Value;

        public string Root { get; }
        public string ProjectDir { get; }
        public string CaCert => Path.Combine(Root, "ca", "ca.pem");
        public string CaKey => Path.Combine(Root, "ca", "ca.key");
        public string RsaCert => Path.Combine(Root, "ca", "rsa.pem");
        public string RsaKey => Path.Combine(Root, "ca", "rsa.key");
        public string Sm2Cert => Path.Combine(Root, "ca", "sm2.pem");
        public string Sm2Key => Path.Combine(Root, "ca", "sm2.key");
        public string EncCert => Path.Combine(Root, "store", "my", "enc.pem");
        public string TsaCert => Path.Combine(Root, "tsa", "tsa.pem");
        public string TsaKey => Path.Combine(Root, "tsa", "tsa.key");

        TestEnvironment()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (dir != null && !File.Exists(Path.Combine(dir, "stubs", "native", "make-home.sh")))
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            ProjectDir = dir ?? throw new InvalidOperationException("stubs/native/make-home.sh not found");
            Root = Path.Combine(Path.GetTempPath(), "talmevio-home-" + Guid.NewGuid().ToString("N"));
            Run("bash", "\"" + Path.Combine(ProjectDir, "stubs", "native", "make-home.sh") + "\" \"" + Root + "\"");
            Environment.SetEnvironmentVariable("WELTANO_HOME", Root);
            AppDomain.CurrentDomain.ProcessExit += (s, e) => { try { Directory.Delete(Root, true); } catch (IOException) { } };
        }

        static readonly object selectLock = new object();

        // Names the certificate WeltanoPKISelectCert takes when several match (device serial, SHA-1 thumbprint or
        // subject CN) until the result is disposed; holds a lock meanwhile, as test classes run in parallel.
        public static IDisposable Select(string name)
        {
            System.Threading.Monitor.Enter(selectLock);
            Environment.SetEnvironmentVariable("WELTANO_SELECT", name);
            return new Selection();
        }

        sealed class Selection : IDisposable
        {
            public void Dispose()
            {
                Environment.SetEnvironmentVariable("WELTANO_SELECT", null);
                System.Threading.Monitor.Exit(selectLock);
            }
        }

        // Runs body with this process's local time zone set to tz (test collections run one at a time).
        public static void InZone(string tz, Action body)
        {
            string old = Environment.GetEnvironmentVariable("TZ");
            Environment.SetEnvironmentVariable("TZ", tz);
            TimeZoneInfo.ClearCachedData();
            try
            {
                body();
            }
            finally
            {
                Environment.SetEnvironmentVariable("TZ", old);
                TimeZoneInfo.ClearCachedData();
            }
        }

        // A PDF file of the given objects (object i + 1 is objs[i], the catalog first), with its xref table.
        public static byte[] PdfOf(System.Collections.Generic.IList<string> objs)
        {
            var pdf = new System.Text.StringBuilder("%PDF-1.7\n");
            var offsets = new System.Collections.Generic.List<int>();
            for (int i = 0; i < objs.Count; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objs[i]).Append("\nendobj\n");
            }
            int xref = pdf.Length;
            pdf.Append("xref\n0 ").Append(objs.Count + 1).Append("\n0000000000 65535 f \n");
            foreach (int o in offsets) pdf.Append(o.ToString("D10")).Append(" 00000 n \n");
            pdf.Append("trailer\n<< /Size ").Append(objs.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            return System.Text.Encoding.ASCII.GetBytes(pdf.ToString());
        }

        public static byte[] Der(string pemFile) => Convert.FromBase64String(string.Concat(Array.FindAll(
            File.ReadAllLines(pemFile), l => !l.StartsWith("-----"))));

        // Runs a program (openssl, pdfsig, ...) and returns its standard output; throws when it fails.
        public static string Run(string file, string args)
        {
            var psi = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process p = Process.Start(psi))
            {
                string err = null;
                p.ErrorDataReceived += (s, e) => { if (e.Data != null) err += e.Data + "\n"; };
                p.BeginErrorReadLine();
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0) throw new InvalidOperationException(file + " " + args + " failed: " + err + output);
                return output;
            }
        }
    }
}
