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
        public void StringsLoadAndUnknownCultureFallsBack()
        {
            Localization.Instance.Initialize("xx", "");
            Assert.Equal("Retry", Localization.Instance.GetTranslationFromKey("Button_Retry"));
            Assert.Equal("NoSuchKey", Localization.Instance.GetTranslationFromKey("NoSuchKey"));
        }
    }
}
