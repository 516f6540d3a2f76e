using Drarator.FlexibleFormz;
using Xunit;

namespace Drarator.Tests
{
    [Collection(SiteHost.Collection)]
    public class PageActionTests
    {
        [Fact]
        public void InsertSomethingIntoHeadPutsTheTagsIntoThePagesHead()
        {
            SiteHost.Settings(new CoDefinition.ControlCollection("Name", CoDefinition.TextBox));
            var host = SiteHost.Host;
            host.SetLicence("FlexiFormz", true);
            try
            {
                var output = (string)host.RunOnPart("", (part, args) => TestHost.Call(part, "InsertSomethingIntoHead", args[0]),
                    "<Head><TagsAndContent>&lt;meta name=\"from-procedure\" content=\"1\" /&gt;</TagsAndContent></Head>")[1];

                Assert.Matches("<head>.*<meta name=\"from-procedure\" content=\"1\" />.*</head>", output.Replace("\n", " "));
            }
            finally
            {
                host.SetLicence("FlexiFormz", false);
            }
        }
    }
}
