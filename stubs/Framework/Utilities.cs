// Stand-in for the maker's HP.SupportFramework libraries (not to be had): only the members ELRITRA
// calls, doing their work on this machine.
using System;
using System.IO;
using System.Net;
using System.Xml;
using Microsoft.Win32;

namespace HP.SupportFramework.Common.Utilities
{
    public static class DebugLog
    {
        public enum IndentType { None, Increase, Decrease, IndentAndExit, Exit }

        private static string logFile;
        public static bool IsDebug { get; private set; }

        // Debugging is on when the given HKLM key has a non-zero "Debug" value, or when asked.
        public static void Init(string registryPath, string folder, string name, bool forceDebug)
        {
            bool on = forceDebug;
            try
            {
                object value = Registry.LocalMachine.OpenSubKey(registryPath) == null ? null
                    : Registry.LocalMachine.OpenSubKey(registryPath).GetValue("Debug");
                on = on || (value != null && value.ToString() != "0");
            }
            catch { }
            on = on || Environment.GetEnvironmentVariable("ELRITRA_DEBUG") == "1";
            IsDebug = on;
            logFile = Path.Combine(folder ?? Path.GetTempPath(), name + ".log");
        }

        public static void LogDebugMessage(string message, IndentType indent = IndentType.None)
        {
            if (!IsDebug || logFile == null) return;
            try
            {
                lock (typeof(DebugLog))
                    File.AppendAllText(logFile, DateTime.Now.ToString("s") + " " + message + Environment.NewLine);
            }
            catch { }
        }
    }

    public static class XmlUtils
    {
        public static void LoadOrSaveXMLDoc(ref XmlDocument doc, string path)
        {
            if (doc == null)
            {
                doc = new XmlDocument();
                using (var stream = File.OpenRead(path))
                {
                    doc.Load(stream);
                }
            }
            else
            {
                // Truncate only once the file is open: Mono's FileMode.Create empties it before a sharing check fails.
                using (var stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read))
                {
                    stream.SetLength(0);
                    doc.Save(stream);
                }
            }
        }

        public static XmlNode AddXmlNode(ref XmlDocument doc, string name, string value, XmlNode parent)
        {
            XmlNode node = doc.CreateElement(name);
            if (value != null) node.InnerText = value;
            parent.AppendChild(node);
            return node;
        }

        public static XmlNode AddOrUpdateXmlNode(ref XmlDocument doc, string name, string value, XmlNode parent)
        {
            XmlNode node = parent.SelectSingleNode(name);
            if (node == null) return AddXmlNode(ref doc, name, value, parent);
            node.InnerText = value ?? string.Empty;
            return node;
        }
    }

    public static class Winsock
    {
        // Finds the pid owning the local TCP endpoint on the port from /proc/net/tcp{,6} and the
        // socket inodes under /proc/*/fd; 0 when none is found.
        public static int MapLocalPortToProcessId(int port)
        {
            try
            {
                string hexPort = ":" + port.ToString("X4");
                var inodes = new System.Collections.Generic.HashSet<string>();
                foreach (string table in new[] { "/proc/net/tcp", "/proc/net/tcp6" })
                {
                    if (!File.Exists(table)) continue;
                    foreach (string line in File.ReadAllLines(table))
                    {
                        string[] f = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        if (f.Length > 9 && f[1].EndsWith(hexPort)) inodes.Add("socket:[" + f[9] + "]");
                    }
                }
                if (inodes.Count == 0) return 0;
                foreach (string dir in Directory.GetDirectories("/proc"))
                {
                    int pid;
                    if (!int.TryParse(Path.GetFileName(dir), out pid)) continue;
                    try
                    {
                        foreach (string fd in Directory.GetFiles(Path.Combine(dir, "fd")))
                        {
                            string target = ReadLink(fd);
                            if (target != null && inodes.Contains(target)) return pid;
                        }
                    }
                    catch { }
                }
            }
            catch { }
            return 0;
        }

        [System.Runtime.InteropServices.DllImport("libc", SetLastError = true)]
        private static extern long readlink(string path, byte[] buf, long size);

        private static string ReadLink(string path)
        {
            var buf = new byte[256];
            long n = readlink(path, buf, buf.Length);
            return n <= 0 ? null : System.Text.Encoding.ASCII.GetString(buf, 0, (int)n);
        }
    }
}

namespace HP.SupportFramework.Common.Security
{
    public static class WinTrust
    {
        // Valid only when the file's embedded Authenticode signature matches the file's contents
        // and chains to a root the user trusts, with no revocation lookups; Mono's own verifier
        // does that work. An unsigned or altered file is false.
        public static bool VerifyEmbeddedSignature(string path)
        {
            try
            {
                var signature = new Mono.Security.Authenticode.AuthenticodeDeformatter(path);
                return signature.Reason == 0 && signature.IsTrusted();
            }
            catch
            {
                return false;
            }
        }
    }
}

namespace HP.SupportFramework.Common.AppProperties
{
    public static class SupportAssistantCommon
    {
        public static bool IsHPMachine
        {
            get
            {
                try { return File.ReadAllText("/sys/class/dmi/id/sys_vendor").Trim().StartsWith("HP"); }
                catch { return false; }
            }
        }
    }

    public static class SharedCommon
    {
        public static string Set64BitPath()
        {
            return Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess ? "Wow6432Node\\" : string.Empty;
        }
    }
}

namespace HP.SupportFramework.ServiceManager.Utilities
{
    using System.Net.Security;
    using System.Security.Cryptography.X509Certificates;

    // Watches one request's server-certificate validation while in scope.
    public class ServerCertificateValidationScope : IDisposable
    {
        private readonly HttpWebRequest request;

        public int ErrorType { get; private set; }
        public X509ChainStatusFlags X509ChainStatusFlagsError { get; private set; }
        public SslPolicyErrors PolicyError { get; private set; }

        public ServerCertificateValidationScope(HttpWebRequest request)
        {
            this.request = request;
            request.ServerCertificateValidationCallback = Validate;
        }

        private bool Validate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            if (errors == SslPolicyErrors.None) return true;
            var cert2 = certificate == null ? null : new X509Certificate2(certificate);
            if (cert2 != null && cert2.NotAfter < DateTime.Now) ErrorType = 4;
            else if ((errors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0) ErrorType = 3;
            else if ((errors & SslPolicyErrors.RemoteCertificateChainErrors) != 0 && chain != null)
            {
                ErrorType = 1;
                foreach (var status in chain.ChainStatus) X509ChainStatusFlagsError |= status.Status;
            }
            else { ErrorType = 2; PolicyError = errors; }
            return false;
        }

        public void Dispose()
        {
            request.ServerCertificateValidationCallback = null;
        }
    }
}
