/*
 * Checks the messaging methods of the form part through PaymentTests.OnPart and
 * PaymentTests.CallOrThrown. CallOrThrown returns the part's warnings joined by pipes, or the
 * thrown exception's type and message. Each test feeds input that fails at a known step, a missing
 * element or the database or settings read, to show which checks run before which. The results of
 * several calls are joined with # so one string carries them all.
 */
using Xunit;

namespace Drarator.Tests
{
    [Collection(SiteHost.Collection)]
    public class MessagingTests
    {
        [Fact]
        public void SendEmailTakesItsBatchNumberFromSqlServerBeforeQueueingTheMail()
        {
            // The session value is read after the call. The empty text after # shows that no batch
            // number was stored because the SQL Server call failed first.
            var result = (string)PaymentTests.OnPart(null, (part, args) =>
                PaymentTests.CallOrThrown(part, "SendEmail", "to@example.org", "from@example.org", "", "", "", "", "Subject", "Body", true, false, false, false) +
                "#" + part.Session["ZenWtSendEmailBatchId"])[0];

            Assert.StartsWith("SqlException: ", result);
            Assert.EndsWith("#", result);
        }

        [Fact]
        public void SendEmailInBulkChecksTheDocumentThenEachEmailBeforeSending()
        {
            const string email = "<Email><To>to@example.org</To><From>from@example.org</From><Subject>S</Subject><Body>B</Body><IsBodyHtml>0</IsBodyHtml></Email>";
            // Four documents in turn: one lacks From, one has an email without Subject followed by
            // a complete one, one is complete, and one lacks IsBodyHtml.
            var result = (string)PaymentTests.OnPart(null, (part, args) =>
                PaymentTests.CallOrThrown(part, "SendEmailInBulk", args[0]) + "#" + PaymentTests.CallOrThrown(part, "SendEmailInBulk", args[1]) + "#" +
                PaymentTests.CallOrThrown(part, "SendEmailInBulk", args[2]) + "#" + PaymentTests.CallOrThrown(part, "SendEmailInBulk", args[3]),
                "<Emails>" + email.Replace("<From>from@example.org</From>", "") + "</Emails>",
                "<Emails>" + email.Replace("<Subject>S</Subject>", "") + email + "</Emails>",
                "<Emails>" + email + "</Emails>",
                "<Emails>" + email.Replace("<IsBodyHtml>0</IsBodyHtml>", "") + "</Emails>")[0];

            // Warnings pile up on the part, so the second result repeats the first message. The
            // last two calls throw, and their text is compared with SiteHost.SqlError, which shows
            // that a missing IsBodyHtml still passes the check.
            var sqlError = "SqlException: " + SiteHost.SqlError();
            Assert.Equal("Send Email XML not valid..#Send Email XML not valid..|Send Email XML not valid.#" + sqlError + "#" + sqlError, result);
        }

        [Fact]
        public void IntelliSoftwareSmsChecksEachSmsThenReportsItsUnreadableCredentials()
        {
            var result = (string)PaymentTests.OnPart(null, (part, args) =>
            {
                // The first SMS lacks To and gives the node-0 warning. The second is well formed
                // and stops at its credentials, so both warnings appear in order.
                TestHost.Call(part, "IntelliSoftwareSms", "<Sms><From>Shop</From><Text>Hi</Text></Sms>");
                TestHost.Call(part, "IntelliSoftwareSms", "<Messages><Sms><To>447700900000</To><From>Shop</From><Text>Hi</Text></Sms></Messages>");
                return PaymentTests.Errors(part);
            })[0];

            Assert.StartsWith("Intellisoftware SMS XML Node 0: To Element missing.|Intellisoftware SMS Username/Password: ", result);
        }

        [Theory]
        [InlineData("MailChimpBatchProcessing", "<Batch><Operation><Method>POST</Method><Path>/lists/1/members</Path><OperationId>1</OperationId><Body>{}</Body></Operation></Batch>", "MailChimp Batch Processing credentials: ")]
        [InlineData("MailChimpBatchStatus", "b1,b2", "MailChimp Batch Status credentials: ")]
        [InlineData("MailChimpCreateCampaign", "<Campaigns><Campaign><Type>plaintext</Type></Campaign></Campaigns>", "MailChimp Campaign Creation credentials: ")]
        [InlineData("MailChimpUpdateContentInCampaign", "<Contents><Content><CampaignId>c1</CampaignId><Html>Hi</Html></Content></Contents>", "MailChimp Campaign Update Content credentials: ")]
        public void MailChimpJobsReportTheirUnreadableSettings(string method, string text, string error)
        {
            // Each MailChimp job must fail reading its settings and report its own message prefix.
            var result = (string)PaymentTests.OnPart(null, (part, args) => PaymentTests.CallOrThrown(part, (string)args[0], args[1]), method, text)[0];

            Assert.StartsWith(error, result);
        }
    }
}
