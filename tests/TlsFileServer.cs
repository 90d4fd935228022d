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
    // /etc/hosts by .ci/run), with a self-signed certificate that the user's Mono store trusts.
    // Every path serves Size bytes, slowly enough that a download can be watched or cancelled.
    internal static class TlsFileServer
    {
        public const string Url = "https://files.vendor.example/pub/";
        public const int Size = 200000;
        private static X509Certificate2 certificate;

        public static void EnsureStarted()
        {
            lock (typeof(TlsFileServer))
            {
                if (certificate != null) return;
                string dir = Path.Combine(Path.GetTempPath(), "elritra-tls");
                Directory.CreateDirectory(dir);
                if (!File.Exists(Path.Combine(dir, "cert.pfx")))
                {
                    Run("openssl", "req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=files.vendor.example -addext subjectAltName=DNS:files.vendor.example -keyout key.pem -out cert.pem", dir);
                    Run("openssl", "pkcs12 -export -in cert.pem -inkey key.pem -out cert.pfx -passout pass: -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1", dir);
                    Run("cert-sync", "--user cert.pem", dir);
                }
                certificate = new X509Certificate2(Path.Combine(dir, "cert.pfx"), string.Empty);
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
                    byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: application/octet-stream\r\nContent-Length: " + Size + "\r\nConnection: close\r\n\r\n");
                    stream.Write(head, 0, head.Length);
                    if (!requestLine.StartsWith("GET")) return;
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
