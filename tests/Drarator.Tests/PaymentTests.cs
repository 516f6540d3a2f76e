/*
 * Tests payment actions of the form part and two payment pages, and provides the helpers that the
 * messaging tests also use. OnPart forwards to SiteHost.OnPart, Errors joins the part's warnings
 * with pipes, and CallOrThrown returns those warnings or the inner exception's type and message.
 * Most tests show which check a method runs first by giving it input that fails at one step, such
 * as invalid XML, unreadable settings or the database. The PayPal and Braintree tests place an
 * access token in HttpRuntime.Cache and remove it, along with licences and switches, in finally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Asi.Soa.ClientServices;
using Asi.Soa.Membership.DataContracts;
using Drarator.FlexibleFormz;
using Xunit;

namespace Drarator.Tests
{
    [Collection(SiteHost.Collection)]
    public class PaymentTests
    {
        /// <summary>Runs code on the form part (settings: the given controls, else one text box) behind the licence check's short-cut.</summary>
        internal static object[] OnPart(CoDefinition.ControlCollection[] controls, Func<FlexibleFormzDisplay, object[], object> code, params object[] args) =>
            SiteHost.OnPart(controls, code, args);

        /// <summary>
        /// Warnings accumulate on the part, so a later call's text includes the ones from earlier
        /// calls.
        /// </summary>
        internal static string Errors(FlexibleFormzDisplay part) => string.Join("|", SiteHost.Errors(part));

        /// <summary>The inner exception's message of a call that throws, else the part's errors.</summary>
        internal static string CallOrThrown(FlexibleFormzDisplay part, string method, params object[] args)
        {
            try
            {
                TestHost.Call(part, method, args);
                return Errors(part);
            }
            catch (TargetInvocationException e)
            {
                // Type name and message joined by ": ", for example UriFormatException: Invalid
                // URI: The URI is empty.
                return e.InnerException.GetType().Name + ": " + e.InnerException.Message;
            }
        }

        [Theory]
        [InlineData("GoCardlessCancelMandate")]
        [InlineData("GoCardlessCancelPayment")]
        [InlineData("GoCardlessSetupSubscription")]
        [InlineData("GoCardlessChangeSubscription")]
        [InlineData("GoCardlessCompleteMandateRedirectFlow")]
        public void GoCardlessActionsOfPassOneStopAtTheirUnreadableSettings(string type)
        {
            // System_Params cannot be read: the client is left without its environment URL, before the procedure is run.
            var output = (string)OnPart(new[] { new CoDefinition.ControlCollection("GoCardless", type) { SpParameter = "@GoCardless" } },
                (part, args) => TestHost.Call(part, "ExecuteStoredProcedure", args[0]), "spGoCardless")[1];

            // Index 1 is the rendered page, so the URI error is shown in the output rather than
            // thrown to the test.
            Assert.Contains("Invalid URI: The URI is empty.", output);
        }

        [Fact]
        public void GoCardlessMandateRedirectFlowChecksTheProceduresXmlBeforeItsSettings()
        {
            // The first XML lacks SuccessRedirectUrl and gives the validation warning. The second
            // passes validation and only then fails on the empty environment URL, showing that the
            // XML is checked first.
            var result = (string)OnPart(null, (part, args) => CallOrThrown(part, "GoCardlessInitiateMandateRedirectFlow", args[0]) + "#" +
                CallOrThrown(part, "GoCardlessInitiateMandateRedirectFlow", args[1]),
                "<GoCardless><Description>Dues</Description><ID>101</ID></GoCardless>",
                "<GoCardless><SuccessRedirectUrl>https://site/done</SuccessRedirectUrl><Description>Dues</Description><ID>101</ID></GoCardless>")[0];

            Assert.Equal("GoCardlessXml XML not valid.#UriFormatException: Invalid URI: The URI is empty.", result);
        }

        [Fact]
        public void OpayoServerRegistersThePaymentAndKeepsTheDeclineInTheSession()
        {
            var result = (string)OnPart(null, (part, args) =>
            {
                // A person with this party id is added and made the on-behalf-of user, and that id
                // then appears in VendorTxCode.
                new EntityManager().Add(new PersonData { PartyId = "opayo-101" });
                Asi.Security.Utility.SecurityHelper.SetOnBehalfOfUser("opayo-101");
                TestHost.Call(part, "SagePayFormIntegrations", args[0]);
                // Joins the warnings (none expected), the session status and the request the part
                // built.
                return Errors(part) + "#" + part.Session["Beltalia.WebToolz.SagePay.Server.Status"] + "#" + part.SagePayRequest;
            }, "<Server><Vendor>shop</Vendor><Amount>9,99</Amount><Currency>GBP</Currency><Description>Dues</Description>" +
               "<AllowGiftAid>0</AllowGiftAid><ApplyAvsCv2>0</ApplyAvsCv2><Apply3dSecure>0</Apply3dSecure></Server>")[0];

            Assert.StartsWith("#NotAuthed#", result);
            Assert.Contains("VendorTxCode=shop-opayo-101-no_mk", result);
            // The amount given as 9,99 must be sent as 9.99.
            Assert.Contains("Amount=9.99&", result);
            // The notification URL is URL-encoded in lower case (%3a, %2f) and points at the
            // SagePayNotification page on the request's host.
            Assert.Matches("NotificationUrl=http%3a%2f%2f[^%&]+%2fiParts%2fDrarator%2fWebServices%2fSagePayNotification.aspx", result);
        }

        [Fact]
        public void OpayoDirectTakesKnownCardTypesOnlyAndStopsAtTheAuditRowInSqlServer()
        {
            var result = (string)OnPart(null, (part, args) =>
            {
                // The first call swaps in an unsupported card type and warns. The second keeps the
                // original card and fails at the database audit row, so the session status stays
                // empty, as the trailing # shows.
                TestHost.Call(part, "OpayoDirectIntegrations", ((string)args[0]).Replace("VISA", "MAESTRO"));
                TestHost.Call(part, "OpayoDirectIntegrations", args[0]);
                return Errors(part) + "#" + part.Session["Beltalia.WebToolz.SagePay.DirectMethod.Status"];
            }, "<Direct><Vendor>shop</Vendor><VendorTxCode>shop-1</VendorTxCode><Amount>9.99</Amount><CardType>VISA</CardType></Direct>")[0];

            Assert.Matches("(?s)^SagePay: Card Type not supported\\.\\|SagePay error: .+#$", result);
        }

        [Fact]
        public void OpayoVoidSendsTheProceduresTransactionToTheSandboxAndLogsTheDecline()
        {
            var log = (string)OnPart(null, (part, args) =>
            {
                // A MemoryAppender is attached to the logger assembly's repository to capture log
                // lines. It is removed in finally so later tests do not feed it.
                var repository = log4net.LogManager.GetRepository(typeof(Asi.AsiLogger).Assembly);
                var memory = new log4net.Appender.MemoryAppender();
                log4net.Config.BasicConfigurator.Configure(repository, memory);
                try
                {
                    TestHost.Call(part, "SagePayVoidingTransaction", args[0]);
                }
                finally
                {
                    ((log4net.Repository.Hierarchy.Hierarchy)repository).Root.RemoveAppender(memory);
                }
                return string.Join("|", memory.GetEvents().Select(e => e.RenderedMessage));
            }, "<Void><Vendor>shop</Vendor><VendorTxCode>shop-1</VendorTxCode><SecurityKey>KEY</SecurityKey><TxAuthNo>42</TxAuthNo><VpsTxId>{1}</VpsTxId></Void>")[0];

            Assert.Contains("WebToolz SagePay Transaction Voiding: Declined", log);
            // The security key is logged masked as *** while the auth number is logged as given.
            Assert.Contains("\nSecurityKey ***\nTxAuthNo 42\n", log);
            Assert.Contains("\nUrl used https://sandbox.opayo.eu.elavon.com/gateway/service/void.vsp", log);
        }

        [Fact]
        public void PayPalButtonRendersTheSandboxButtonForTheAmountAndButtonItNames()
        {
            var button = new CoDefinition.ControlCollection("Pay", CoDefinition.Button);
            // Class names the amount field and Dll holds the button's GUID in N format. The
            // rendered hidden input carries the checkout control's own GUID.
            var checkout = new CoDefinition.ControlCollection("PayPal", CoDefinition.BrainTreePayPalCheckout) { Class = "Amount", Dll = button.ControlId.ToString("N") };
            SiteHost.Settings(new CoDefinition.ControlCollection("Amount", CoDefinition.HiddenField, false, "10.00"), button, checkout);
            var host = SiteHost.Host;
            host.SetLicence("FlexiFormz", true);
            host.SetLicence("Zentso.WebToolz.BrainTree", true);
            // A token cached by an earlier request whose sandbox entry has gone since (evicted on its own): the sandbox default holds.
            host.Run(args => System.Web.HttpRuntime.Cache["Zentso.WebToolz.BrainTreeGatway.AccessToken"] = "token");
            try
            {
                var output = host.Get("Default.aspx");

                Assert.Contains("paypal.Button.render(", output);
                Assert.Contains("env: 'sandbox'", output);
                Assert.Contains("id=\"PayPalHiddenInput" + checkout.ControlId.ToString("N") + "\"", output);
            }
            finally
            {
                // Undoes the setup in reverse order: the token first, then both licences.
                host.Run(args => System.Web.HttpRuntime.Cache.Remove("Zentso.WebToolz.BrainTreeGatway.AccessToken"));
                host.SetLicence("Zentso.WebToolz.BrainTree", false);
                host.SetLicence("FlexiFormz", false);
            }
        }

        [Fact]
        public void BraintreeTransactionAnswersTheSaleAsTheButtonReadsIt()
        {
            var host = SiteHost.Host;
            const string page = "iParts/Drarator/Flexible Formz/WebServices/BraintreeTransaction.aspx", fields = "nonce=nonce-1&amount=10.00&emailDescription=Dues";
            // With no cached token the page answers with the error JSON before attempting a sale.
            Assert.Equal("{\"Error\":true,\"Result\":\"BrainTree: AccessToken is not set\",\"TransactionID\":\"\"}", host.Send(page, "", fields));
            host.Run(args => System.Web.HttpRuntime.Cache["Zentso.WebToolz.BrainTreeGatway.AccessToken"] = "token");
            try
            {
                // With a token but a gateway answering unpaid, the decline quoting the amount
                // comes back as JSON.
                Assert.Equal("{\"Error\":true,\"Result\":\"Processor Declined: the sale of 10.00 was not made\",\"TransactionID\":\"\"}", host.Send(page, "", fields));
                Assert.StartsWith("application/json", host.ContentType);

                // AnswerPaid makes the gateway succeed, and the transaction id may be any run of
                // word characters.
                host.Run(args => Braintree.TransactionGateway.AnswerPaid = true);
                Assert.Matches("^\\{\"Error\":false,\"Result\":\"\",\"TransactionID\":\"\\w+\"\\}$", host.Send(page, "", fields));
            }
            finally
            {
                // Reset in finally so that other tests see a declining gateway and no cached
                // token.
                host.Run(args => Braintree.TransactionGateway.AnswerPaid = false);
                host.Run(args => System.Web.HttpRuntime.Cache.Remove("Zentso.WebToolz.BrainTreeGatway.AccessToken"));
            }
        }
    }
}
