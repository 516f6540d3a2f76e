/*
 * Runs the form part's page-changing actions on the example page and inspects the HTML the page
 * then renders. OnPart supplies two text boxes, whose ids are First and Second, and a map control.
 * It returns the delegate's result at index 0 and the page output at index 1. Some tests instead
 * store a form through SiteHost.Settings and turn licences on around Host.Get, always turning them
 * off again in finally.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using Asi.Business.Common;
using Asi.Security.Utility;
using Drarator.FlexibleFormz;
using Xunit;

namespace Drarator.Tests
{
    [Collection(SiteHost.Collection)]
    public class PageActionTests
    {
        /// <summary>
        /// Written in N format so each id can be searched for in the page exactly as written.
        /// </summary>
        private const string First = "5a1e0c2b7d4f4e6a9b3c1d2e3f4a5b61", Second = "5a1e0c2b7d4f4e6a9b3c1d2e3f4a5b62";

        // Runs the example page behind the licence with the form's controls and calls code on the part; gives back its result and the page.
        private static object[] OnPart(Func<FlexibleFormzDisplay, object[], object> code, params object[] args) =>
            SiteHost.OnPart(new[] { new CoDefinition.ControlCollection(Guid.Parse(First), "First", CoDefinition.TextBox),
                new CoDefinition.ControlCollection(Guid.Parse(Second), "Second", CoDefinition.TextBox),
                new CoDefinition.ControlCollection("Map", CoDefinition.GoogleMaps) { Length = 7, Values = "51.5", DataAttributes = "-0.12" } }, code, args);

        [Fact]
        public void AddContentToHeadPutsTheTagsIntoThePagesHead()
        {
            // The tags arrive XML-escaped inside TagsAndContent and must appear unescaped in the
            // head.
            var output = (string)OnPart((part, args) => TestHost.Call(part, "AddContentToHead", args[0]),
                "<Head><TagsAndContent>&lt;meta name=\"from-procedure\" content=\"1\" /&gt;</TagsAndContent></Head>")[1];

            // Newlines are flattened because . in the pattern does not match them.
            Assert.Matches("<head>.*<meta name=\"from-procedure\" content=\"1\" />.*</head>", output.Replace("\n", " "));
        }

        [Fact]
        public void HideControlByIdHidesTheControlsMarkedTrueAndShowsTheOthers()
        {
            // The argument is a comma-separated list of id or id|true entries. First is flagged
            // true and hidden; Second has no flag and is shown.
            var output = (string)OnPart((part, args) => TestHost.Call(part, "HideControlByID", args[0]), First + "|true," + Second)[1];

            Assert.DoesNotContain(First, output);
            Assert.Contains(Second, output);
        }

        [Fact]
        public void GoogleMapsPutsTheMarkersIntoTheMapsScript()
        {
            // The map's Length, Values and DataAttributes set in OnPart become the zoom and the
            // centre. The single quotes in Description come out as double quotes inside the
            // script's quoted string.
            var output = (string)OnPart((part, args) => TestHost.Call(part, "GoogleMaps", new CoDefinition.ControlCollection("Map", CoDefinition.GoogleMaps), args[0]),
                "<Markers><Marker><Lat>1.5</Lat><Lng>2.5</Lng><Title>Office</Title><Label>A</Label><Icon>null</Icon><Description>Our 'office'</Description></Marker></Markers>")[1];

            Assert.Contains("var markerDefs = [ [{lat: 1.5, lng: 2.5}, 'Office', 'A', null, 'Our \"office\"' ] ];", output);
            Assert.Contains("zoom: 7,", output);
            Assert.Contains("center: { lat: 51.5, lng: -0.12 }", output);
            Assert.Contains("initMap();", output);
        }

        [Fact]
        public void GroupUpdatesHiddenFramePublishesTheQueriesAsGroups()
        {
            var host = SiteHost.Host;
            // The query is saved inside the site first so the publishing page can find it.
            host.Run(args => { DocumentController.Save(new Document { Path = (string)args[0], Data = "<Query Source=\"CsContact\" />" }); return null; }, "$/Groups/Active members");
            var output = (string)OnPart((part, args) => TestHost.Call(part, "GroupUpdate", args[0]), "$/Groups/Active members")[1];

            // Captures the publishing page's path and the IQA value from the hidden iframe the
            // action writes.
            var src = Regex.Match(output, "<iframe style='display:none;' src='http://[^/]+/(iParts/[^?']+)\\?IQA=([^']+)'").Groups;
            Assert.Equal("iParts/Drarator/Flexible%20Formz/AsyncPages/PublishGroup.aspx", src[1].Value);
            // Requests the page the way the iframe would.
            host.Get(Uri.UnescapeDataString(src[1].Value), "IQA=" + src[2].Value);
            Func<bool> published = () => (bool)host.Run(args => DocumentController.Document((string)args[0]).PublishedAsGroup, "$/Groups/Active members");
            // Publishing is polled rather than checked once, up to 50 times 100 ms apart, about
            // five seconds in all.
            for (var i = 0; i < 50 && !published(); i++) Thread.Sleep(100);
            Assert.True(published());
        }

        [Fact]
        public void EndRequestAnswersWithTheStatusCodeAndNoContent()
        {
            // Run on load, a REST token check without an Authorization header ends the request as unauthorized.
            SiteHost.Settings(new CoDefinition.ControlCollection("Run", "AutoExecuteOnLoad") { StoredProcedure = "dbo.Api" },
                new CoDefinition.ControlCollection("Token", "RestOauth2TokenVerification") { SpParameter = "@Id" });
            var host = SiteHost.Host;
            // The licence lets the form run on load; finally switches it off again for the other
            // tests.
            host.SetLicence("FlexiFormz", true);
            try
            {
                Assert.Equal(string.Empty, host.Get("Default.aspx"));
                Assert.Equal(401, host.Status);
            }
            finally
            {
                host.SetLicence("FlexiFormz", false);
            }
        }

        [Fact]
        public void OnBehalfOfContactIsSetThenResetEachWithARedirectToThisPage()
        {
            // Values are read between the two calls, because ResetOnBehalfOfContact clears the
            // selected id.
            var result = OnPart((part, args) =>
            {
                TestHost.Call(part, "SetOnBehalfOfContact", args[0]);
                var set = SecurityHelper.GetSelectedImisId();
                var location = HttpContext.Current.Response.RedirectLocation;
                TestHost.Call(part, "ResetOnBehalfOfContact");
                return new[] { set, location, SecurityHelper.GetSelectedImisId() };
            }, "4242");
            var values = (string[])result[0];

            Assert.Equal(new[] { "4242", "/Default.aspx?", "" }, values);
            // Host.Status is the status of the last response, here the redirect.
            Assert.Equal(302, SiteHost.Host.Status);
        }
    }
}
