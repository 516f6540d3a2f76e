/*
 * Tests the form part's document actions: PDF from HTML, QR code images, CSV export of a query,
 * writing a stored blob to disk, PEM export of a certificate, and building a communications
 * template. Most tests run calls on a part through CommerceActionTests.OnPart. They collect the
 * errors the part recorded through SiteHost.Errors, then check any written file and delete it.
 * Each action takes its settings as an XML string. Malformed or incomplete entries in that XML are
 * expected to come back as error messages that start with a fixed prefix naming the action or the
 * faulty line.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Asi.Soa.ClientServices;
using Asi.Soa.Communications.DataContracts;
using Drarator.FlexibleFormz;
using Xunit;

namespace Drarator.Tests
{
    [Collection(SiteHost.Collection)]
    public class DocumentActionTests
    {
        /// <summary>
        /// Builds a path in the temp folder from a fresh Guid in "N" format, so repeated runs don't
        /// collide on the same file.
        /// </summary>
        private static string TempFile(string extension) => Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + extension);

        [Fact]
        public void PdfFromHtmlWritesEachPdfWithItsPageSize()
        {
            var file = TempFile(".pdf");
            // The target path goes in as args[0], so the code running on the part writes where the
            // test later reads. The first entry of the result is the joined error text.
            var errors = (string)CommerceActionTests.OnPart((part, args) =>
            {
                // The HTML is escaped inside its XML element, so after XML decoding the action
                // receives "<p>Hello</p>".
                TestHost.Call(part, "PdfFromHtml", $"<Pdfs><Pdf><Html>&lt;p&gt;Hello&lt;/p&gt;</Html><PageSize>A4</PageSize><PageOrientation>Landscape</PageOrientation><FileName>{args[0]}</FileName></Pdf></Pdfs>");
                // An unclosed root element, so this call fails XML parsing and logs the
                // "PdfFromHtml XML: " error checked below.
                TestHost.Call(part, "PdfFromHtml", "<Pdfs>");
                return string.Join("|", SiteHost.Errors(part));
            }, file)[0];

            var pdf = File.ReadAllText(file);
            File.Delete(file);
            Assert.StartsWith("%PDF", pdf);
            // A4 is 595 by 842 points. Landscape swaps them, so the media box is 842 wide and 595
            // high.
            Assert.Contains("/MediaBox [0 0 842 595]", pdf);
            Assert.Contains("(Hello) Tj", pdf);
            // Only the prefix is compared, because the rest of the message comes from the XML
            // parser.
            Assert.StartsWith("PdfFromHtml XML: ", errors);
        }

        [Fact]
        public void QrCoderWritesAPngForEachCodeWithContent()
        {
            var file = TempFile(".png");
            var errors = (string)CommerceActionTests.OnPart((part, args) =>
            {
                // The first code is complete, the second lacks Content and the third lacks
                // FilePath. Only the first writes a file; the other two give the line-numbered
                // errors checked below.
                TestHost.Call(part, "QrCoder", $"<QrCodes><QrCode><Content>https://example.org/</Content><FileType>png</FileType><FilePath>{args[0]}</FilePath></QrCode>" +
                    "<QrCode><FilePath>none.png</FilePath></QrCode><QrCode><Content>x</Content></QrCode></QrCodes>");
                return string.Join("|", SiteHost.Errors(part));
            }, file)[0];

            var png = File.ReadAllBytes(file);
            File.Delete(file);
            // Code page 28591 maps each byte to a single character, so the first four bytes of the
            // PNG signature, including 0x89, compare as a string.
            Assert.Equal("\x89PNG", Encoding.GetEncoding(28591).GetString(png, 0, 4));
            Assert.Equal("QrCoder Line 2 XML: Content not defined|QrCoder Line 3 XML: FilePath not defined", errors);
        }

        [Fact]
        public void IqaQueryToCsvReportsSettingsWithoutAQuery()
        {
            var errors = (string)CommerceActionTests.OnPart((part, args) =>
            {
                // Only a Delimiter is given, with no query, so the settings count as incomplete.
                TestHost.Call(part, "IqaQueryToCsv", "<Csv><Delimiter>;</Delimiter></Csv>");
                return string.Join("|", SiteHost.Errors(part));
            })[0];

            Assert.Equal("CSV Settings XML: Definition is not correct. Important tags are missing.", errors);
        }

        [Fact]
        public void DatabaseFileReadWritesTheBlobUnderItsNameInTheFolder()
        {
            // The temp file name is used only for its folder.
            var folder = Path.GetDirectoryName(TempFile(""));
            var name = Guid.NewGuid().ToString("N") + ".bin";

            FlexibleFormzDisplay.databaseFileRead(name, folder, new byte[] { 1, 2, 3 });

            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(folder, name)));
            File.Delete(Path.Combine(folder, name));
        }

        [Fact]
        public void ExportToPemWrapsTheCertificateInPemMarkers()
        {
            const string der = "MIIBhzCCAS2gAwIBAgIUDZDwa/PvruC37qFCL7fYigo+MzUwCgYIKoZIzj0EAwIwGDEWMBQGA1UEAwwNRHJhcmF0b3IgVGVzdDAgFw0yNjEyMTMxNjIzNTRaGA8yMTI2MTExOTE2MjM1NFowGDEWMBQGA1UEAwwNRHJhcmF0b3IgVGVzdDBZMBMGByqGSM49AgEGCCqGSM49AwEHA0IABKwxl1gLqfFoX+XbSPSc1FdMnL7dC2TgZfKbLY+TBEjDrp2YAKr4B9jmFwuKDpPtZlrz/YLRzujUEdXmOl7WqeSjUzBRMB0GA1UdDgQWBBRcqIIb/vmxnkDN1UiocfdNMBIGvjAfBgNVHSMEGDAWgBRcqIIb/vmxnkDN1UiocfdNMBIGvjAPBgNVHRMBAf8EBTADAQH/MAoGCCqGSM49BAMCA0gAMEUCIAW16pdnv4R/Z2DOYBEGjIdO+LF4rRTzmQBxtQUoZDyOAiEAmFU4jHcAC9d8TfGKb57Vtv1RaDxoDsBLxbWbkWz9o7w=";

            // Lines are trimmed so that a "\r\n" break reads the same as "\n".
            var pem = FlexibleFormzDisplay.ExportToPEM(new X509Certificate(Convert.FromBase64String(der))).Split('\n').Select(l => l.Trim()).ToArray();

            Assert.Equal("-----BEGIN CERTIFICATE-----", pem[0]);
            // Joining the body lines back together must give the original Base64, whatever width
            // the export wraps at.
            Assert.Equal(der, string.Concat(pem.Skip(1).TakeWhile(l => !l.StartsWith("-----"))));
            // Takes the last non-empty line, since the text may end with a line break.
            Assert.Equal("-----END CERTIFICATE-----", pem.Last(l => l.Length > 0));
        }

        [Fact]
        public void GetCommunicationsTemplateDefinitionGivesTheEmailOfTheCommunication()
        {
            var xml = (string)CommerceActionTests.OnPart((part, args) =>
            {
                var key = Guid.NewGuid();
                // Stores a communication under a fresh DocumentVersionKey. The control's
                // AllowedFileExtensions carries that key as text, which is what the lookup reads.
                new EntityManager().Add(new CommunicationData { DocumentVersionKey = key, OutputSteps = { new CommunicationOutputStepData {
                    OutputMethod = new CommunicationOutputMethodEmailData { From = new EmailAddressData { Address = "from@example.org" }, Subject = "Welcome", BlindCopyTo = { new EmailAddressData { Address = "c@example.org" } },
                        To = { new EmailAddressData { Address = "a@example.org" }, new EmailAddressData { Address = "b@example.org" } } },
                    MessageTemplate = new CommunicationMessageTemplateTextData { TemplateText = "Hello {#party.FirstName}" } } } });
                // The second call has no key, so it adds nothing to the string but logs an error.
                // Only the text before that error's first colon is kept.
                return part.GetCommunicationsTemplateDefinition(new CoDefinition.ControlCollection { AllowedFileExtensions = key.ToString() }) +
                    part.GetCommunicationsTemplateDefinition(new CoDefinition.ControlCollection()) + string.Join("|", SiteHost.Errors(part)).Split(':')[0];
            })[0];

            // The two To addresses are joined with a comma, and the trailing "Communications
            // Template" is the logged error's prefix.
            Assert.Equal("<?xml version=\"1.0\" encoding=\"UTF-16\"?><CommunicationsTemplate><Sender>from@example.org</Sender><To>a@example.org,b@example.org</To>" +
                "<Bcc>c@example.org</Bcc><Subject>Welcome</Subject><TemplateText>Hello {#party.FirstName}</TemplateText></CommunicationsTemplate>Communications Template", xml);
        }
    }
}
