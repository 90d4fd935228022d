using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using HP.SupportFramework.Common.Utilities;
using SolutionsFrameworkService.ELRITRA.Models;
using SolutionsFrameworkService.ELRITRA.Utils;
using SolutionsFrameworkService.ELRITRA.ViewModels;
using SolutionsFrameworkService.ELRITRA.Views;
using Xunit;

namespace SolutionsFrameworkService.ELRITRA.Tests
{
    // The main window under Xvfb, with the files served by TlsFileServer and the reports taken by a
    // listener on this machine (reporting.example points here in runs).
    public class WindowTests
    {
        private static readonly List<string> Reports = new List<string>();
        private static HttpListener reportListener;

        private static frmMain Open(params string[] urls)
        {
            TlsFileServer.EnsureStarted();
            lock (Reports)
            {
                if (reportListener == null)
                {
                    reportListener = new HttpListener();
                    reportListener.Prefixes.Add("http://*:80/");
                    reportListener.Start();
                    new Thread(() =>
                    {
                        while (true)
                        {
                            HttpListenerContext context = reportListener.GetContext();
                            lock (Reports) Reports.Add(context.Request.Url.ToString());
                            context.Response.Close();
                        }
                    }) { IsBackground = true }.Start();
                }
                Reports.Clear();
            }
            CommonUtils.InitFolders(0);
            if (urls.Length > 0)
            {
                File.Delete(CommonUtils.ELRITRADataXmlFile);
                foreach (string url in urls)
                {
                    File.Delete(CommonUtils.DownloadsFolder + @"\Driver - " + url.Substring(url.LastIndexOf('/') + 1));
                    new ELRITRAController(string.Empty, null, null).CreateDownloadRequest(new ELRITRAParams { RemoteFile = url, FileTitle = "Driver", LC = "en", CC = "us", Source = "test", CallerPid = System.Diagnostics.Process.GetCurrentProcess().Id });
                }
            }
            Localization.Instance.Initialize("en", "us");
            frmMain form = null;
            var shown = new ManualResetEvent(false);
            var thread = new Thread(() =>
            {
                form = new frmMain();
                form.Shown += (s, e) => shown.Set();
                Application.Run(form);
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            Assert.True(shown.WaitOne(20000));
            return form;
        }

        private static void Close(frmMain form)
        {
            form.Invoke(new Action(form.Close));
        }

        private static T OnForm<T>(frmMain form, Func<T> read)
        {
            return (T)form.Invoke(read);
        }

        private static void WaitFor(Func<bool> condition, int seconds = 30)
        {
            for (int i = 0; i < seconds * 10 && !condition(); i++) Thread.Sleep(100);
            Assert.True(condition());
        }

        private static bool Reported(string page)
        {
            lock (Reports) return Reports.Any(r => r.Contains(page));
        }

        private static string Text(string key)
        {
            return Localization.Instance.GetTranslationFromKey(key);
        }

        [Fact]
        public void DownloadsWithProgressThenOffersOpenAndReports()
        {
            string url = TlsFileServer.Url + "job1.pdf";
            frmMain form = Open(url);
            WebDownloaderVM vm = OnForm(form, () => form.ViewModels.Single());
            WaitFor(() => OnForm(form, () => vm.ProgressBarStatus.Value) > 0);
            WaitFor(() => vm.Downloader.DownloadStatus == WebDownloaderInstaller.DownloadStatusType.Downloaded);
            Assert.Equal(TlsFileServer.Size, new FileInfo(vm.Downloader.LocalfilePath).Length);
            WaitFor(() => OnForm(form, () => vm.ActionButton.Text) == Text("SysTrayMenu_Open"));
            WaitFor(() => Reported("usage.html"));
            Close(form);
        }

        [Fact]
        public void InstallNowRunsASignedInstallerAndReportsItsExitCode()
        {
            File.Delete(TlsFileServer.Marker);
            TlsFileServer.PublishInstaller("setup.exe", false);
            frmMain form = Open(TlsFileServer.Url + "setup.exe");
            WebDownloaderVM vm = OnForm(form, () => form.ViewModels.Single());
            WaitFor(() => OnForm(form, () => vm.ActionButton.Text) == Text("Button_InstallNow"));
            form.Invoke(new Action(vm.ActionButton.PerformClick));
            WaitFor(() => OnForm(form, () => vm.ActionButton.Text) == Text("Button_Reinstall"));
            Assert.True(File.Exists(TlsFileServer.Marker));
            Assert.StartsWith(Text("ProgressStatus_InstallComplete"), OnForm(form, () => vm.ProgressTextLabel.Text));
            WaitFor(() => Reported("f8=0&f9=") && Reported("&f12=0&"));
            Close(form);
        }

        [Fact]
        public void CancelThenRetryARunningDownload()
        {
            frmMain form = Open(TlsFileServer.Url + "job3.pdf");
            WebDownloaderVM vm = OnForm(form, () => form.ViewModels.Single());
            WaitFor(() => OnForm(form, () => vm.ProgressBarStatus.Value) > 0);
            form.Invoke(new Action(vm.ActionButton.PerformClick));
            WaitFor(() => OnForm(form, () => vm.ActionButton.Text) == Text("Button_Retry"));
            Assert.Equal(WebDownloaderInstaller.DownloadStatusType.Cancelled, vm.Downloader.DownloadStatus);
            form.Invoke(new Action(vm.ActionButton.PerformClick));
            WaitFor(() => vm.Downloader.DownloadStatus == WebDownloaderInstaller.DownloadStatusType.Downloaded);
            Close(form);
        }

        [Fact]
        public void DisallowedHostOrPlainHttpEndsInError()
        {
            frmMain form = Open("https://files.other.example/x.exe", "http://files.vendor.example/x.exe");
            foreach (WebDownloaderVM vm in OnForm(form, () => form.ViewModels.ToArray()))
            {
                WaitFor(() => OnForm(form, () => vm.ProgressTextLabel.Text).Contains(Text("ProgressStatus_DownloadFailed")));
                Assert.Equal(Text("Button_Retry"), OnForm(form, () => vm.ActionButton.Text));
            }
            Assert.Equal(new[] { "DIA_Domain", "DIA_Prot" }, OnForm(form, () => form.ViewModels.Select(vm => vm.Downloader.ErrorCode).ToArray()));
            Close(form);
        }

        [Fact]
        public void ReopeningRestoresRowsAndHistorySizes()
        {
            string url = TlsFileServer.Url + "job5.pdf";
            frmMain form = Open(url, "http://files.vendor.example/job5.pdf");
            WaitFor(() => OnForm(form, () => form.ViewModels[0].Downloader.DownloadStatus) == WebDownloaderInstaller.DownloadStatusType.Downloaded);
            // The row saves its last status after its report; the window is reopened only once it has.
            WaitFor(() => File.ReadAllText(CommonUtils.ELRITRADataXmlFile).Contains("<DownloadStatus>6</DownloadStatus>"));
            Close(form);
            File.WriteAllText(CommonUtils.HistoryXmlFile, "<ELRITRAHistory><ELRITRAFile><DownloadUrl>" + url.ToUpper() + "</DownloadUrl><DownloadSize>4321</DownloadSize></ELRITRAFile></ELRITRAHistory>");
            form = Open();
            WebDownloaderVM[] vms = OnForm(form, () => form.ViewModels.ToArray());
            Assert.Equal(2, vms.Length);
            Assert.Equal(4321UL, vms[0].Downloader.DownloadSizeAdvisory);
            WaitFor(() => OnForm(form, () => vms[0].ActionButton.Text) == Text("SysTrayMenu_Open"));
            WaitFor(() => OnForm(form, () => vms[1].ActionButton.Text) == Text("Button_Retry"));
            Close(form);
            File.Delete(CommonUtils.HistoryXmlFile);
        }

        [Fact]
        public void ClosingSendsSessionReport()
        {
            frmMain form = Open("http://files.vendor.example/job6.exe");
            Close(form);
            WaitFor(() => Reported("session.html"));
            Assert.True(Reported("f15=" + DateTime.UtcNow.ToString("yyyy-MM-dd")));
        }
    }
}
