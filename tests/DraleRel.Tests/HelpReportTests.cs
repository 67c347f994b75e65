using System.IO;
using System.Linq;
using Services.Support;
using Xunit;

namespace DraleRel.Tests
{
    /* The help request: built from the form's inputs, shown, turned into JSON and saved when it could not be sent. */
    public class HelpReportTests
    {
        [Fact]
        public void HelpRequestIsBuiltFromItsInputsAndSavedWithItsScreenshot()
        {
            var details = new GetHelpReport.TechnicalDetails { Windows = "Windows 10 build 19045", Is64Bit = true, Language = "de-DE" };
            var p = GetHelpReport.Build("  The scan stops at 40%  ", " me@mail.example ", true, "5.4.0.1", "0123456789abc", details, new byte[] { 1, 2, 3 });

            var text = GetHelpReport.PreviewText(p);
            Assert.StartsWith("The scan stops at 40%", text);
            Assert.Contains("Email: me@mail.example", text);
            Assert.Contains("DraleRel Pro 5.4.0.1 (0123456)", text);
            Assert.Contains("Windows 10 build 19045 (64-bit)", text);
            Assert.Equal("AQID", (string)GetHelpReport.ToJson(p)["Screenshot"]);

            var folder = TestData.NewFolder();
            var saved = GetHelpReport.SaveLocally(p, folder);
            Assert.Equal(text, File.ReadAllText(saved));
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Directory.GetFiles(folder, "*.png").Single()));

            // Unchecked options are passed as null and leave the report.
            var bare = GetHelpReport.PreviewText(GetHelpReport.Build("hi", "me@mail.example", false, "5.4.0.1", null, null, null));
            Assert.DoesNotContain("Windows:", bare);
            Assert.DoesNotContain("Screenshot", bare);
            Assert.Contains("DraleRel Free 5.4.0.1", bare);
        }

        [Theory]
        [InlineData("me@mail.example", true)]
        [InlineData(" me@mail.example ", true)]
        [InlineData("abc", false)]
        [InlineData("me@mail", false)]
        [InlineData("me @mail.example", false)]
        [InlineData(null, false)]
        public void EmailMustHaveANameADomainAndNoSpaces(string email, bool valid)
        {
            Assert.Equal(valid, GetHelpReport.IsValidEmail(email));
        }
    }
}
