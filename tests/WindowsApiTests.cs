using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using SolutionsFrameworkService.ELRITRA.Models;
using SolutionsFrameworkService.ELRITRA.Utils;
using Xunit;

namespace SolutionsFrameworkService.ELRITRA.Tests
{
    // The Windows calls, answered under Mono by the stand-in in stubs/winapi.
    public class WindowsApiTests
    {
        [Fact]
        public void InitFoldersGivesUserSidPipeKeyAndFolder()
        {
            CommonUtils.InitFolders(0);
            Assert.StartsWith("S-1-", CommonUtils.ProcessOwnerSID);
            Assert.Equal("SolutionsFrameworkService.ELRITRA@" + CommonUtils.ProcessOwnerSID, CommonUtils.ELRITRAPipeName);
            Assert.Equal(CommonUtils.ProcessOwnerSID + "\\Software\\MellaDor\\ELRITRA", CommonUtils.UserSettingsKeyPath);
            Assert.True(Directory.Exists(CommonUtils.AppDataFolder));
        }

        [Fact]
        public void ProcessQueriesSeeARunningChild()
        {
            using (Process child = Process.Start("sleep", "5"))
            {
                string sid = ProcessAPI.GetSidFromPid(Process.GetCurrentProcess().Id);
                Assert.Equal(Process.GetCurrentProcess().Id, ProcessAPI.GetParentProcess(child.Id).Id);
                Assert.True(ProcessAPI.GetProcessesCountByNameForUserSID("sleep", sid) >= 1);
                Assert.Equal(0, ProcessAPI.GetProcessesCountByNameForUserSID("sleep", sid + "0"));
                child.Kill();
            }
        }

        [Fact]
        public void LaunchStartsAProgram()
        {
            string marker = Path.Combine(Path.GetTempPath(), "elritra-launched");
            File.Delete(marker);
            Assert.True(ProcessAPI.Launch("touch " + marker, Process.GetCurrentProcess().Id));
            for (int i = 0; i < 50 && !File.Exists(marker); i++) Thread.Sleep(100);
            Assert.True(File.Exists(marker));
        }

        private static WebDownloaderInstaller Download(string name, bool isInstaller)
        {
            TlsFileServer.EnsureStarted();
            CommonUtils.InitFolders(0);
            var downloader = new WebDownloaderInstaller
            {
                RemoteFileUrl = TlsFileServer.Url + name,
                LocalfilePath = Path.Combine(Path.GetTempPath(), "elritra-" + name),
                TransferType = 0,
                IsInstaller = isInstaller,
            };
            downloader.OnDownloadComplete += (sender, e) => { };
            File.Delete(downloader.LocalfilePath);
            downloader.DownloadFileSync();
            return downloader;
        }

        [Fact]
        public void DownloadWithoutBitsGoesThroughWebClient()
        {
            WebDownloaderInstaller downloader = Download("webclient.zip", false);
            Assert.Equal("0", downloader.ErrorCode);
            Assert.Equal(1, downloader.TransferType);
            Assert.Equal(WebDownloaderInstaller.DownloadStatusType.Downloaded, downloader.DownloadStatus);
            Assert.Equal(TlsFileServer.Size, new FileInfo(downloader.LocalfilePath).Length);
        }

        [Fact]
        public void InstallerPassesItsSignatureCheckOnlyWhenSignedByATrustedCaAndUnaltered()
        {
            TlsFileServer.PublishInstaller("signed.exe", false);
            TlsFileServer.PublishInstaller("altered.exe", true);
            Assert.Equal(WebDownloaderInstaller.DownloadStatusType.Downloaded, Download("signed.exe", true).DownloadStatus);
            foreach (string name in new[] { "unsigned.exe", "altered.exe" })
            {
                WebDownloaderInstaller downloader = Download(name, true);
                Assert.Equal(WebDownloaderInstaller.DownloadStatusType.Failed, downloader.DownloadStatus);
                Assert.Equal("DIA_SIG", downloader.ErrorCode);
            }
        }

        [Fact]
        public void InternetCheckAnswersOffWindows()
        {
            Assert.Equal(System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable(), CommonUtils.IsInternetConnected());
        }
    }
}
