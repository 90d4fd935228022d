using System;
using System.IO;
using System.Xml;
using SolutionsFrameworkService.ELRITRA.Models;
using SolutionsFrameworkService.ELRITRA.Utils;
using HP.SupportFramework.Common.Utilities;
using Xunit;

namespace SolutionsFrameworkService.ELRITRA.Tests
{
    public class ControllerTests
    {
        [Fact]
        public void CreateDownloadRequestAddsEachUrlOnce()
        {
            CommonUtils.InitFolders(0);
            File.Delete(CommonUtils.ELRITRADataXmlFile);
            var controller = new ELRITRAController("RemoteFile=https://a.vendor.example/x.exe&FileTitle=X&LC=en&CC=us&Source=test&CallerPid=" + System.Diagnostics.Process.GetCurrentProcess().Id, null, null);
            controller.CreateDownloadRequest();
            controller.CreateDownloadRequest();
            controller.CreateDownloadRequest(new ELRITRAParams { RemoteFile = "https://a.vendor.example/y.exe", FileTitle = "Y", LC = "en", CC = "us", Source = "test", CallerPid = System.Diagnostics.Process.GetCurrentProcess().Id });
            XmlDocument doc = null;
            XmlUtils.LoadOrSaveXMLDoc(ref doc, CommonUtils.ELRITRADataXmlFile);
            Assert.Equal(2, doc.SelectNodes("ELRITRAData/ELRITRAFiles/ELRITRAFile").Count);
            Assert.Equal("en", doc.SelectSingleNode("ELRITRAData/Properties/Language").InnerText);
        }

        [Fact]
        public void StringsLoadAndUnknownCultureFallsBack()
        {
            Localization.Instance.Initialize("xx", "");
            Assert.Equal("Retry", Localization.Instance.GetTranslationFromKey("Button_Retry"));
            Assert.Equal("NoSuchKey", Localization.Instance.GetTranslationFromKey("NoSuchKey"));
        }
    }
}
