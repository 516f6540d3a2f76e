/*
 * Renders the example page with its shipped settings, once without the FlexiFormz licence and once
 * with it. Unlicensed, the page shows the licence link and none of the form's controls. Licensed,
 * every control id appears, along with the form's labels, an option value and the send button. The
 * host is shared across the SiteHost collection, so the licence is switched back off in finally
 * for the tests that follow.
 */
using Xunit;

namespace Drarator.Tests
{
    [Collection(SiteHost.Collection)]
    public class ExampleSiteTests
    {
        // The control ids of the example's settings (example/App_Data/FlexibleFormz.xml), as the part renders them.
        private static readonly string[] ControlIds =
        {
            "6f1d1c525b534a399d0b1a1c3f3e0a01", "6f1d1c525b534a399d0b1a1c3f3e0a02", "6f1d1c525b534a399d0b1a1c3f3e0a03",
            "6f1d1c525b534a399d0b1a1c3f3e0a04", "6f1d1c525b534a399d0b1a1c3f3e0a05"
        };

        [Fact]
        public void ThePageShowsTheLicenceMessage()
        {
            SiteHost.ExampleSettings();
            var host = SiteHost.Host;
            host.SetLicence("FlexiFormz", false);

            var page = host.Get("Default.aspx");

            Assert.Equal(200, host.Status);
            Assert.Contains("id='WebToolzLicensesLinkFlexiFormz'", page);
            // Rendered ids carry a container prefix, so the pattern allows any text before the
            // control id inside the id attribute.
            foreach (var id in ControlIds) Assert.DoesNotMatch("id=\"[^\"]*" + id, page);
        }

        [Fact]
        public void BehindTheLicenceTheFormsControlsAreRendered()
        {
            SiteHost.ExampleSettings();
            var host = SiteHost.Host;
            host.SetLicence("FlexiFormz", true);
            try
            {
                var page = host.Get("Default.aspx");

                Assert.Equal(200, host.Status);
                Assert.DoesNotContain("WebToolzLicensesLinkFlexiFormz", page);
                foreach (var id in ControlIds) Assert.Matches("id=\"[^\"]*" + id, page);
                Assert.Contains("Your name", page);
                Assert.Contains("value=\"S\"", page);
                Assert.Contains("Student", page);
                Assert.Contains("Send me the newsletter", page);
                Assert.Contains("Date of birth", page);
                Assert.Contains("value=\"Send\"", page);
            }
            finally
            {
                host.SetLicence("FlexiFormz", false);
            }
        }
    }
}
