using System.IO;
using DalneVia.Common;
using Xunit;

namespace Security.Tests
{
    public class FileUtilsTests
    {
        [Theory]
        [InlineData("report.docx", false)]
        [InlineData("~$report.docx", true)]
        [InlineData("~wrd0001.tmp", true)]
        [InlineData("README", true)]
        [InlineData("$abc1234.pdf", true)]
        [InlineData("$abc12345.pdf", false)]
        [InlineData("Program Files/app/data.xlsx", true)]
        public void TemporaryProgramAndExtensionlessFilesAreIgnored(string name, bool ignored)
        {
            Assert.Equal(ignored, FileUtils.IsIgnoreFileName(Path.Combine(Path.GetTempPath(), "docs", name)));
        }
    }
}
