/*
 * Tests the part's commerce actions, including paying off carts, listing cart lines, creating
 * batches and gifts, event registration, and discount codes. Each test runs inside the site host
 * through OnPart, and most take a new GUID as a key so their data cannot collide with other runs.
 * Cart tests first store a cart with SeedCart, then act as its user before calling the action. The
 * static EntityManager.PaymentsPaid flag decides whether payments succeed. It is switched on only
 * inside PaidCartPayOff and restored in finally, so the other tests see declined payments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web;
using Asi.iBO.Financials;
using Asi.Soa.ClientServices;
using Asi.Soa.Commerce.DataContracts;
using Asi.Soa.Core.DataContracts;
using Asi.Soa.Events.DataContracts;
using Drarator.FlexibleFormz;
using Xunit;

namespace Drarator.Tests
{
    /// <summary>
    /// Tests in the collection run one at a time, which the static PaymentsPaid flag and the shared
    /// host settings need.
    /// </summary>
    [Collection(SiteHost.Collection)]
    public class CommerceActionTests
    {
        /// <summary>Runs code on the form part behind the licence check's short-cut.</summary>
        internal static object[] OnPart(Func<FlexibleFormzDisplay, object[], object> code, params object[] args) =>
            SiteHost.OnPart(null, code, args);

        /// <summary>Stores a cart with one line for the user, last updated by updatedBy.</summary>
        private static void SeedCart(string user, string updatedBy)
        {
            // The cart belongs to the given user, and a new EntityManager is used to load and
            // store it.
            var cart = new CartManager(new EntityManager(), user);
            // CartPayOff can find the cart by user and updater, so the updater set here must match
            // UpdatedById in the XML.
            cart.Cart.UpdatedBy = updatedBy;
            // One line of item BOOK, quantity 2 at 12.5, gives a cart total of 25.00, the Amount
            // the first pay-off test sends.
            cart.Cart.ComboOrder.Order.Lines.Add(new OrderLineData { Item = new ItemSummaryData { ItemCode = "BOOK" },
                UnitPrice = new MonetaryAmountData(12.5m, cart.Cart.ComboOrder.Order.Currency), QuantityOrdered = new QuantityData(2) });
            cart.SaveCart();
        }

        /// <summary>CartPayOff with the payments paid: the session's results name the submitted order and its invoices.</summary>
        private static string PaidCartPayOff(string xml, string user, string updatedBy)
        {
            return (string)OnPart((part, args) =>
            {
                SeedCart((string)args[1], (string)args[2]);
                // The action runs on behalf of the seeded user, so the cart it finds belongs to
                // that user.
                Asi.Security.Utility.SecurityHelper.SetOnBehalfOfUser((string)args[1]);
                EntityManager.PaymentsPaid = true;
                try
                {
                    TestHost.Call(part, "CartPayOff", args[0]);
                }
                finally
                {
                    // The flag is restored even if the call throws, so later tests keep getting
                    // declined payments.
                    EntityManager.PaymentsPaid = false;
                }
                // Errors come first, then the session's results XML, so a pay-off without errors
                // yields the results XML alone.
                return string.Join("|", SiteHost.Errors(part)) + HttpContext.Current.Session["Beltalia.WebToolz.Cart.ResultsId"];
            }, xml, user, updatedBy)[0];
        }

        /// <summary>
        /// The backreference \1 makes the order number equal the single invoice id, and the anchors
        /// forbid any error text before the XML.
        /// </summary>
        private const string PaidResults = @"^<CartResults><InvoiceIds><InvoiceId>(\d+)</InvoiceId></InvoiceIds><OrderNumber>\1</OrderNumber></CartResults>$";

        [Fact]
        public void CartPayOffFindsTheCartOfUserAndUpdaterAndGivesTheSubmittedOrder()
        {
            // A fresh GUID per run keeps this user's cart apart from carts left by other runs.
            var user = Guid.NewGuid().ToString("N");
            var result = PaidCartPayOff($"<CartPayOff><UserId>{user}</UserId><UpdatedById>staff</UpdatedById><CashAccount>CASH</CashAccount>" +
                "<PaymentReference>R1</PaymentReference><Amount>25.00</Amount></CartPayOff>", user, "staff");

            Assert.Matches(PaidResults, result);
        }

        [Fact]
        public void CartPayOffByCartIdGivesTheSubmittedOrderNotTheCartBeforeIt()
        {
            var user = Guid.NewGuid().ToString("N");
            // UserId and UpdatedById are "x", matching no seeded cart, so the cart is reached
            // through CartId alone.
            var result = PaidCartPayOff("<CartPayOff><UserId>x</UserId><UpdatedById>x</UpdatedById><CartId>1</CartId><CashAccount>CASH</CashAccount>" +
                "<PaymentReference>R2</PaymentReference></CartPayOff>", user, user);

            Assert.Matches(PaidResults, result);
        }

        [Fact]
        public void CartPayOffReportsADeclinedPaymentAndXmlWithoutItsTags()
        {
            var result = (string)OnPart((part, args) =>
            {
                Asi.Security.Utility.SecurityHelper.SetOnBehalfOfUser((string)args[0]);
                // This XML has no UpdatedById and no CartId, which gives the "XML not valid"
                // error; the next call is valid but its payment is declined, as PaymentsPaid is
                // off.
                TestHost.Call(part, "CartPayOff", "<CartPayOff><UserId>x</UserId><CashAccount>C</CashAccount><PaymentReference>R</PaymentReference></CartPayOff>");
                TestHost.Call(part, "CartPayOff", "<CartPayOff><UserId>x</UserId><UpdatedById>x</UpdatedById><CartId>1</CartId><CashAccount>C</CashAccount><PaymentReference>R</PaymentReference></CartPayOff>");
                // The session's cart error holds the last error, so "Payment declined." appears
                // twice in the expected text.
                return string.Join("|", SiteHost.Errors(part)) + "|" + HttpContext.Current.Session["Beltalia.WebToolz.Cart.Error"];
            }, Guid.NewGuid().ToString("N"))[0];

            Assert.Equal("Pay-off Cart XML not valid.|Payment declined.|Payment declined.", result);
        }
        [Fact]
        public void TheCartListingInputListsEachLineWithItsAmount()
        {
            // HideErrorMessage is set, and the read-only CartListing control feeds the cart's
            // lines to the procedure parameter @Cart.
            SiteHost.Settings(new FlexibleFormzCommon { HideErrorMessage = true, ListControlCollection = new List<CoDefinition.ControlCollection>
                { new CoDefinition.ControlCollection("Cart", "CartListing") { ReadOnly = true, SpParameter = "@Cart" } } });
            var host = SiteHost.Host;
            host.SetLicence("FlexiFormz", true);
            try
            {
                var output = (string)host.RunOnPart("", (part, args) =>
                {
                    // The cart has no updater here; the listing reads the cart of the user acted
                    // for.
                    SeedCart((string)args[0], null);
                    Asi.Security.Utility.SecurityHelper.SetOnBehalfOfUser((string)args[0]);
                    return TestHost.Call(part, "ExecuteStoredProcedure", "dbo.Procedure");
                }, Guid.NewGuid().ToString("N"))[1];

                // The output is HTML-encoded, so it is decoded before matching the Order line with
                // code BOOK, Amount 12.5 and UnitPrice 12.5.
                Assert.Matches(@"<Type>Order</Type>\s*<Code>BOOK</Code>\s*<Amount>12.5</Amount>\s*<UnitPrice>12.5</UnitPrice>", HttpUtility.HtmlDecode(output));
            }
            finally
            {
                host.SetLicence("FlexiFormz", false);
            }
        }

        [Fact]
        public void IboCreateBatchSavesANewBatchOnlyWhenNoneOfTodayIsPending()
        {
            var found = (string)OnPart((part, args) =>
            {
                // "old+today" gets pending batches from three days ago and today, and "old" only
                // one from three days ago; the GUID suffix keeps the creators unique.
                foreach (var createdBy in new[] { "old+today", "old" })
                    foreach (var daysAgo in createdBy == "old" ? new[] { 3 } : new[] { 3, 0 })
                    {
                        var batch = new CBatch(null) { CreatedBy = createdBy + args[0], PostingStatus = BatchPostingStatus.Pending };
                        batch.Save();
                        // DateCreated is set through reflection after Save to back-date the batch.
                        typeof(CBatch).GetProperty("DateCreated").SetValue(batch, DateTime.Now.AddDays(-daysAgo));
                    }
                foreach (var createdBy in new[] { "old+today", "old" })
                    TestHost.Call(part, "IboCreateBatch", $"<Batch><CashAccountCode>CA</CashAccountCode><Description>D</Description><CreatedBy>{createdBy + args[0]}</CreatedBy></Batch>");
                // Open batches are counted per creator, in the same order as above.
                return string.Join(",", new[] { "old+today", "old" }.Select(c => CBatch.GetBatches(null, BatchPostingStatus.Open, c + args[0]).Length));
            }, Guid.NewGuid().ToString("N"))[0];

            // "0,1": the creator with a pending batch from today gets no new batch, while the
            // creator whose only pending batch is three days old gets one.
            Assert.Equal("0,1", found);
        }

        [Fact]
        public void RegisterForAnEventPutsTheRegistrationAndItsPricedFunctionsInThePayersCart()
        {
            var result = (string)OnPart((part, args) =>
            {
                var ev = (string)args[0];
                // The event offers one registration option, MAIN, and is keyed by the run's GUID.
                new EntityManager().Add(new EventData { EventId = ev, RegistrationOptions = { new EventFunctionData { EventFunctionId = "MAIN" } } });
                // In the template, {0} is the event key (the payor is the key plus "P") and {1}
                // the option asked for; prices are given in hundredths.
                var xml = "<Events><EventRegistration><EventKey>{0}</EventKey><PayorPartyId>{0}P</PayorPartyId><RegistrantPartyId>R</RegistrantPartyId>" +
                    "<RegistrationOption>{1}</RegistrationOption><RegistrationOptionPrice>2500</RegistrationOptionPrice><ProgramItems>DINNER,1050</ProgramItems>" +
                    "<PaymentMethodId /></EventRegistration></Events>";
                // The option is asked for as "main", and the expected MAIN line shows it matches
                // MAIN.
                TestHost.Call(part, "RegisterForAnEvent", new CoDefinition.ControlCollection(), string.Format(xml, ev, "main"));
                // An option the event lacks gives the single error checked below.
                TestHost.Call(part, "RegisterForAnEvent", new CoDefinition.ControlCollection(), string.Format(xml, ev, "NONE"));
                // Every line is read from the payor's cart; the registration line is not an
                // EventFunctionOrderLineData, so its function id comes out empty.
                var lines = new CartManager(new EntityManager(), ev + "P").Cart.ComboOrder.Order.Lines.Cast<EventOrderLineData>()
                    .Select(l => (l as EventFunctionOrderLineData)?.EventFunctionId + ":" + l.RegistrantPartyId + ":" + l.UnitPrice.Value.Amount);
                return string.Join(" ", lines) + "|" + HttpContext.Current.Session["Beltalia.WebToolz.EventOrderId"] + "|" + SiteHost.Errors(part).Single().Split('.')[0];
            }, Guid.NewGuid().ToString("N"))[0];

            // The prices 2500 and 1050 come back as 25 and 10.5, the registration line itself
            // costs 0, and the session's order entry holds "Payment declined.".
            Assert.Equal(":R:0 MAIN:R:25 DINNER:R:10.5|Payment declined.|NONE not found", result);
        }

        [Fact]
        public void DiscountCodesAreAddedAsPercentPromotionsAndRemovedByCode()
        {
            var result = (string)OnPart((part, args) =>
            {
                var xml = $"<DiscountCodes><DiscountCode><Code>{args[0]}</Code><Name>Spring</Name><Percent>15</Percent></DiscountCode></DiscountCodes>";
                // find lists each promotion with the run's code as name:percent, giving an empty
                // string once none is left.
                Func<string> find = () => string.Join(",", new EntityManager().Find(new QueryData("Promotion").AddCriteria(CriteriaData.Equal("PromotionCode", (string)args[0])))
                    .Result.Cast<PromotionData>().Select(p => p.PromotionName + ":" + p.OrderPromotionDetails.Percent));
                TestHost.Call(part, "AddDiscountCodePercentAmount", xml);
                var added = find();
                // Removal uses the same XML; only the code is needed to find the promotion.
                TestHost.Call(part, "RemoveDiscountCode", xml);
                // A code without Name and Percent gives "Discount Code XML not valid.".
                TestHost.Call(part, "AddDiscountCodePercentAmount", "<DiscountCodes><DiscountCode><Code>X</Code></DiscountCode></DiscountCodes>");
                return added + "|" + find() + "|" + string.Join(",", SiteHost.Errors(part));
            }, Guid.NewGuid().ToString("N"))[0];

            // "Spring:15" before removal, nothing after, and only the invalid-XML error.
            Assert.Equal("Spring:15||Discount Code XML not valid.", result);
        }

        [Fact]
        public void IboCreateGiftTransactionKeepsCashGiftsInABatchAndReportsDeclinedCardGifts()
        {
            var result = (string)OnPart((part, args) =>
            {
                // In the template, {0} is both the batch creator and the memorial contact's last
                // name, {1} the payment reference and {2} the payment type.
                var gift = "<Gift><CashAccountCode>CA</CashAccountCode><BatchDescription>Gifts</BatchDescription><BatchCreatedBy>{0}</BatchCreatedBy>" +
                    "<Amount>20.00</Amount><DistributionCode>GEN</DistributionCode><DonorContactId>101</DonorContactId><DonationReceivedOn>2024-05-01</DonationReceivedOn>" +
                    "<PaymentReference>{1}</PaymentReference><PaymentType>{2}</PaymentType><MemorialContactFirstName>Ada</MemorialContactFirstName><MemorialContactLastName>{0}</MemorialContactLastName></Gift>";
                TestHost.Call(part, "IboCreateGiftTransaction", "<Gifts>" + string.Format(gift, args[0], "REF1", "Cash") + string.Format(gift, args[0], "REF2", "CreditCard") + "</Gifts>");
                // One party with the memorial last name is found, although both gifts name it.
                var memorial = new EntityManager().Find(new QueryData("Party").AddCriteria(CriteriaData.Equal("LastName", (string)args[0]))).Result.Count;

                // The batch given once for the document; a gift with no payment reference, and one with no donor either.
                var bare = "<Gift><CashAccountCode>CA</CashAccountCode><Amount>5</Amount><DistributionCode>GEN</DistributionCode><DonationReceivedOn>2024-05-01</DonationReceivedOn>{0}</Gift>";
                // Batch description and creator are given once for the whole document rather than
                // per gift, with a "b" suffix to keep this batch apart.
                TestHost.Call(part, "IboCreateGiftTransaction", "<Gifts><BatchDescription>Later</BatchDescription><BatchCreatedBy>" + args[0] + "b</BatchCreatedBy>" +
                    string.Format(bare, "") + string.Format(bare, "<DonorContactId>101</DonorContactId>") + "</Gifts>");
                return CBatch.GetBatches(null, BatchPostingStatus.Open, (string)args[0]).First().Description + "|" + memorial + "|" +
                    CBatch.GetBatches(null, BatchPostingStatus.Open, args[0] + "b").First().Description + "|" + string.Join(",", SiteHost.Errors(part));
            }, Guid.NewGuid().ToString("N"))[0];

            // The expected text shows both batches, one memorial party, and the card gift's REF2
            // and decline. It ends with a field listing whose ID is empty, so only the bare gift
            // without a donor is reported.
            Assert.Equal("Gifts|1|Later|REF2||Payment declined.,Payment Ref: , CashAccountCode: CA, Amount: 5, iMIS ID: , DistributionCode: GEN, ", result);
        }
    }
}
