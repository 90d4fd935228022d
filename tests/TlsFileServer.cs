using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace SolutionsFrameworkService.ELRITRA.Tests
{
    // An https file server on this machine for files.vendor.example (pointed at 127.0.0.1 in
    // /etc/hosts by .ci/run), with a self-signed certificate that the user's Mono store trusts,
    // together with a test CA that signs installers. A path published with PublishInstaller serves
    // that file; every other path serves Size bytes, slowly enough that a download can be watched
    // or cancelled.
    internal static class TlsFileServer
    {
        public const string Url = "https://files.vendor.example/pub/";
        public const int Size = 200000;
        private static X509Certificate2 certificate;
        public static readonly string Marker = Path.Combine(Path.GetTempPath(), "elritra-installed");
        private static readonly string Dir = Path.Combine(Path.GetTempPath(), "elritra-tls");

        public static void EnsureStarted()
        {
            lock (typeof(TlsFileServer))
            {
                if (certificate != null) return;
                Directory.CreateDirectory(Path.Combine(Dir, "files"));
                // Made anew for each run, under subjects of their own: cert-sync keeps its BTLS store under
                // subject hashes, so a new certificate with an earlier one's subject is dropped with it.
                string unique = "/OU=" + DateTime.Now.Ticks;
                Run("openssl", "req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=files.vendor.example" + unique + " -addext subjectAltName=DNS:files.vendor.example -keyout key.pem -out cert.pem", Dir);
                Run("openssl", "pkcs12 -export -in cert.pem -inkey key.pem -out cert.pfx -passout pass: -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1", Dir);
                Run("openssl", "req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=ELRITRA-Test-CA" + unique + " -addext basicConstraints=critical,CA:TRUE -keyout ca.key -out ca.pem", Dir);
                Run("openssl", "req -newkey rsa:2048 -nodes -subj /CN=ELRITRA-Test-Signer -keyout signer.key -out signer.csr", Dir);
                Run("openssl", "x509 -req -days 2 -in signer.csr -CA ca.pem -CAkey ca.key -CAcreateserial -out signer.pem", Dir);
                // One bundle: a later cert-sync --user with another file leaves the earlier one untrusted.
                File.WriteAllText(Path.Combine(Dir, "trusted.pem"), File.ReadAllText(Path.Combine(Dir, "cert.pem")) + File.ReadAllText(Path.Combine(Dir, "ca.pem")));
                Run("cert-sync", "--user trusted.pem", Dir);
                certificate = new X509Certificate2(Path.Combine(Dir, "cert.pfx"), string.Empty);
                var listener = new TcpListener(IPAddress.Loopback, 443);
                listener.Start();
                new Thread(() =>
                {
                    while (true)
                    {
                        TcpClient client = listener.AcceptTcpClient();
                        new Thread(() => Serve(client)) { IsBackground = true }.Start();
                    }
                }) { IsBackground = true }.Start();
            }
        }

        private static void Run(string file, string arguments, string dir)
        {
            var start = new ProcessStartInfo(file, arguments) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process process = Process.Start(start))
            {
                process.StandardOutput.ReadToEnd();
                process.StandardError.ReadToEnd();
                process.WaitForExit();
            }
        }

        // Serves, under name, a tiny installer that leaves the file Marker and exits 0, signed by the
        // test CA; when altered, one byte of its code is changed after signing.
        public static void PublishInstaller(string name, bool altered)
        {
            EnsureStarted();
            File.WriteAllText(Path.Combine(Dir, "setup.cs"), "class Setup { static void Main() { System.IO.File.WriteAllText(@\"" + Marker + "\", \"0\"); } }");
            Run("mcs", "-out:setup.exe setup.cs", Dir);
            string served = Path.Combine(Dir, "files", name);
            File.Delete(served);
            Run("osslsigncode", "sign -certs signer.pem -key signer.key -in setup.exe -out \"" + served + "\"", Dir);
            if (!altered) return;
            byte[] bytes = File.ReadAllBytes(served);
            bytes[0x210] ^= 0xFF;
            File.WriteAllBytes(served, bytes);
        }

        private static void Serve(TcpClient client)
        {
            try
            {
                using (client)
                using (var stream = new SslStream(client.GetStream()))
                {
                    stream.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
                    var reader = new StreamReader(stream, Encoding.ASCII);
                    string requestLine = reader.ReadLine();
                    while (!string.IsNullOrEmpty(reader.ReadLine())) { }
                    string served = Path.Combine(Dir, "files", Path.GetFileName(requestLine.Split(' ', '?')[1]));
                    byte[] body = File.Exists(served) ? File.ReadAllBytes(served) : null;
                    byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: application/octet-stream\r\nContent-Length: " + (body == null ? Size : body.Length) + "\r\nConnection: close\r\n\r\n");
                    stream.Write(head, 0, head.Length);
                    if (!requestLine.StartsWith("GET")) return;
                    if (body != null)
                    {
                        stream.Write(body, 0, body.Length);
                        return;
                    }
                    var chunk = new byte[Size / 40];
                    for (int sent = 0; sent < Size; sent += chunk.Length)
                    {
                        stream.Write(chunk, 0, chunk.Length);
                        stream.Flush();
                        Thread.Sleep(100);
                    }
                }
            }
            catch (Exception) { }
        }
    }
}
