/*
 * Checks how the SharePoint and ShareFile integrations behave when their settings can't be read in
 * the test host: the upload and the ShareFile sign-in both stop with a SqlException. Folder
 * creation is tested on a ShareFile object built without running its constructor. That skips the
 * sign-in, so each folder in the XML yields one error.
 */
using System.Runtime.Serialization;
using Drarator.FlexibleFormz.Integrations.Sharefile;
using Xunit;

namespace Drarator.Tests
{
    [Collection(SiteHost.Collection)]
    public class FileServiceTests
    {
        [Fact]
        public void SharepointUploadStopsAtReadingItsSettings()
        {
            // Only the exception type names come back, so the check does not depend on the message
            // text.
            var result = (string[])OnPart.Part((part, args) => OnPart.Run(part, "SpUploadFile", "key-1", "hr", "a.txt", "/Docs", new byte[] { 1 }, "true"))[0];

            Assert.Equal(new[] { "SqlException" }, result);
        }

        [Fact]
        public void ShareFileSignsInWithTheSettingsItCannotRead()
        {
            var result = (string)SiteHost.Host.Run(args =>
            {
                try { new Sharefile(); return "signed in"; }
                catch (System.Exception e) { return e.GetType().Name; }
            });

            Assert.Equal("SqlException", result);
        }

        [Fact]
        public void ShareFileCreateFoldersReportsEachFolderItCouldNotAdd()
        {
            // Two folders, one under "/A" and one at the root, each with its own ID.
            var xml = "<Folders><Folder><ParentSemanticPath>/A</ParentSemanticPath><FolderName>B</FolderName><ID>101</ID></Folder>" +
                      "<Folder><ParentSemanticPath>/</ParentSemanticPath><FolderName>C</FolderName><ID>102</ID></Folder></Folders>";
            var errors = (string[])SiteHost.Host.Run(args =>
                ((Sharefile)FormatterServices.GetUninitializedObject(typeof(Sharefile))).CreateFolders((string)args[0]).ToArray(), xml);

            Assert.Equal(2, errors.Length);
            Assert.All(errors, e => Assert.StartsWith("Sharefile add folder: ", e));
        }
    }
}
