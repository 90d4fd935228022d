using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml;
using HP.SSF.WebService;
using HP.SupportFramework.Common.Utilities;
using SolutionsFrameworkService.ELRITRA.Utils;
using Xunit;

namespace SolutionsFrameworkService.ELRITRA.Tests
{
    // Requests go through the host stand-in, as a browser's would.
    public class HostTests
    {
        internal static string Get(string pathAndQuery, string accept = null)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            HttpListener host = Host.Start(port);
            try
            {
                using (var client = new WebClient())
                {
                    if (accept != null) client.Headers[HttpRequestHeader.Accept] = accept;
                    return client.DownloadString("http://localhost:" + port + pathAndQuery);
                }
            }
            finally
            {
                host.Close();
            }
        }

        internal static Process[] RunningElritra()
        {
            return Process.GetProcesses().Where(p =>
            {
                try { return File.ReadAllText("/proc/" + p.Id + "/cmdline").Contains("ELRITRA.exe"); }
                catch { return false; }
            }).ToArray();
        }

        [Fact]
        public void DownloadRequestRecordsFileThenStartsOrPipesToElritraWindow()
        {
            CommonUtils.InitFolders(0);
            File.Delete(CommonUtils.ELRITRADataXmlFile);
            string first = Get("/ELRITRA?RemoteFile=http://a.vendor.example/x.exe&FileTitle=X&LC=en&CC=us&Source=test");
            Assert.Contains("<Status>OK</Status>", first);
            for (int i = 0; i < 100 && RunningElritra().Length == 0; i++) Thread.Sleep(100);
            Assert.Single(RunningElritra());
            Thread.Sleep(3000);
            Get("/ELRITRA?RemoteFile=http://a.vendor.example/x.exe&FileTitle=X&LC=en&CC=us&Source=test");
            Get("/ELRITRA?RemoteFile=http://a.vendor.example/y.exe&FileTitle=Y&LC=en&CC=us&Source=test");
            Thread.Sleep(2000);
            Assert.Single(RunningElritra());
            XmlDocument doc = null;
            // The window sets each row's status as it takes the file, the second one through the pipe.
            for (int i = 0; i < 100 && (doc == null || doc.SelectNodes("//DownloadStatus[.='0']").Count > 0); i++)
            {
                Thread.Sleep(200);
                try { doc = null; XmlUtils.LoadOrSaveXMLDoc(ref doc, CommonUtils.ELRITRADataXmlFile); } catch (IOException) { } catch (XmlException) { }
            }
            Assert.Equal(0, doc.SelectNodes("//DownloadStatus[.='0']").Count);
            Assert.Equal(new[] { "http://a.vendor.example/x.exe", "http://a.vendor.example/y.exe" },
                doc.SelectNodes("ELRITRAData/ELRITRAFiles/ELRITRAFile/DownloadUrl").Cast<XmlNode>().Select(n => n.InnerText));
            Assert.Equal("en", doc.SelectSingleNode("ELRITRAData/Properties/Language").InnerText);
            DateTime start = DateTime.ParseExact(doc.SelectSingleNode("ELRITRAData/Properties/Start").InnerText, "MM/dd/yyyy HH:mm:ss 'UTC'", CultureInfo.InvariantCulture);
            Assert.InRange(DateTime.UtcNow - start, TimeSpan.Zero, TimeSpan.FromMinutes(5));
            foreach (var p in RunningElritra()) p.Kill();
        }

        [Fact]
        public void SettingsStoreOptinAndReadItBack()
        {
            Assert.Contains("\"UserOptin\":\"Yes\"", Get("/ELRITRASettings?IsSetter=true&UserOptin=Yes", "application/json"));
            Assert.Contains("<UserOptin>Yes</UserOptin>", Get("/ELRITRASettings"));
        }

        [Fact]
        public void VersionAnswersAssemblyVersion()
        {
            string version = typeof(Models.ELRITRAController).Assembly.GetName().Version.ToString();
            Assert.Contains("<Version>" + version + "</Version>", Get("/ELRITRAVersion"));
        }
    }
}
