/*
 * Builds a card payment request for the Opayo server integration from an XML settings string,
 * registers it with the gateway, and sends the browser on to the gateway page. The XML is parsed,
 * the live or sandbox register URL is chosen, and the selected party's record supplies an
 * identifier that goes into a new vendor transaction code. The filled request is posted through
 * SagePayServerIntegration. The result and the request and response strings are kept on the class
 * members ServerPaymentRequest, ServerPaymentResult, SagePayRequest and SagePayResponse. An Ok
 * result is written as a row to tblZen_SagePay_ServerPayments, the transaction code and status go
 * into session for checks after payment, and the response is redirected. Failures are added to
 * _errorOutputs instead of being thrown.
 */
using System;
using System.Collections;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

using Asi.iBO;
using Asi.Soa.ClientServices;
using Asi.Soa.Core.DataContracts;
using Asi.Soa.Membership.DataContracts;
using Asi.Web.UI.WebControls;
using Drarator.FlexibleFormz.iPartDisplay.Controls.OnExecution.SagePay;

namespace Drarator.FlexibleFormz
{
    public partial class FlexibleFormzDisplay : iPartDisplayBase
    {
        /// <summary>
        /// Takes the raw XML text. A null or empty string ends the method at once and records no
        /// error. Each value is found with Descendants, so an element name matches at any depth and
        /// only its first match counts.
        /// </summary>
        private void SagePayFormIntegrations(string spdiXmlString)
        {
            XDocument spdiXml;

            if (string.IsNullOrEmpty(spdiXmlString))
            {
                return;
            }
            else
            {
                spdiXml = new XDocument();
                try
                {
                    // Malformed XML is reported with the parser's message under its own prefix. It
                    // stops the method before any payment work, so nothing is sent to the gateway
                    // or stored.
                    spdiXml = XDocument.Parse(spdiXmlString);
                }
                catch (Exception ex)
                {
                    _errorOutputs.Add("SagePay ServerIntegration XML: " + ex.Message);
                    return;
                }

                try
                {
                    // The sandbox register endpoint is the default. Only a Live element that
                    // bool.TryParse reads as true, such as "true" or "True", switches to the live
                    // endpoint. A missing element, "1" or "yes" all leave the sandbox URL.
                    string integrationUrl = "https://sandbox.opayo.eu.elavon.com/gateway/service/vspserver-register.vsp";
                    var liveValue = spdiXml.Descendants("Live").FirstOrDefault()?.Value;
                    bool isLive;
                    if (bool.TryParse(liveValue, out isLive) && isLive)
                         integrationUrl = "https://live.opayo.eu.elavon.com/gateway/service/vspserver-register.vsp";

                        // The same integration object creates the request, posts it, and then
                        // gives back the request and response query strings. Those reads must
                        // therefore come after the post.
                        SagePayServerIntegration integration = new SagePayServerIntegration();
                    ServerPaymentRequest = integration.ServerPaymentRequest();
                    ServerPaymentRequest.VpsProtocol = Opayo.IntegrationKit.Standard.ProtocolVersion.V400; // Protocol version 4.00
                    ServerPaymentRequest.TransactionType = Opayo.IntegrationKit.Standard.TransactionType.Payment;
                    // A missing text element leaves the matching field null, because the ?. chain
                    // skips both the Value and the ToString calls.
                    ServerPaymentRequest.AccountType = spdiXml.Descendants("AccountType").FirstOrDefault()?.Value.ToString();
                    string memberOBOId = null;

                    EntityManager em = new EntityManager("manager");
                    // The party is looked up by the iMIS id selected in the security context,
                    // which is the same id later stored in the OBOId column.
                    IList parties = em.Find(new QueryData("Party").AddCriteria(new CriteriaData("PartyId", OperationData.Equal, Asi.Security.Utility.SecurityHelper.GetSelectedImisId()))).Result;
                    // The as cast gives null when the first entry is not PartyData. In that case
                    // the mk lookup is skipped and the random fallback below is used.
                    var partyData = parties[0] as PartyData;

                    if (partyData != null)
                    {
                        // Only an additional attribute named exactly mk is read. A missing
                        // attribute or a null value leaves memberOBOId null.
                        memberOBOId = partyData.AdditionalAttributes.FirstOrDefault(x => x.Name == "mk")?.Value?.ToString();
                    }

                    // When the party has no "mk" attribute, a random six-digit suffix in the range
                    // 100000 to 999998 stands in, for example "no_mk482193". Because it comes from
                    // a new Random each time, it is not repeatable across calls for the same
                    // party.
                    if (memberOBOId == null)
                    {
                        memberOBOId = "no_mk" + new Random().Next(100000, 999999);
                    }

                    ServerPaymentRequest.Vendor = spdiXml.Descendants("Vendor").FirstOrDefault()?.Value.ToString(); // Your Vendor name as supplied by Sage
                    // The vendor name, the selected id and memberOBOId are passed to
                    // GetNewVendorTxCode. The returned code is sent in the request, stored in the
                    // row and kept in session, so it is what links the three.
                    ServerPaymentRequest.VendorTxCode = SagePayAPIIntegration.GetNewVendorTxCode(spdiXml.Descendants("Vendor").FirstOrDefault()?.Value.ToString(), Asi.Security.Utility.SecurityHelper.GetSelectedImisId(), memberOBOId); // Create or retrieve the customer's VendorTxCode
                    var sPaymentAmount = spdiXml.Descendants("Amount").FirstOrDefault()?.Value; // "9.99"
                    // Commas become dots before parsing, so "9,99" is read as 9.99. A value with
                    // both separators, such as "1,234.50", becomes "1.234.50" and fails to parse.
                    // A missing Amount element makes Replace throw. Both cases end in the outer
                    // catch, and nothing is sent.
                    sPaymentAmount = sPaymentAmount.Replace(",",".");
                    // Parsing with en-GB makes the dot the decimal point whatever culture the
                    // server runs under.
                    ServerPaymentRequest.Amount = Decimal.Parse(sPaymentAmount, new CultureInfo("en-GB"));
                    ServerPaymentRequest.Currency = spdiXml.Descendants("Currency").FirstOrDefault()?.Value.ToString();
                    // The description is cut to its first 100 characters. A missing Description
                    // element gives an empty description.
                    ServerPaymentRequest.Description = new string(spdiXml.Descendants("Description").FirstOrDefault()?.Value.ToString().Take(100).ToArray()); // Your sales description
                    // Each billing and delivery field is copied from the element of the same name,
                    // except CustomerEmail, which reads Email. The values are not trimmed or
                    // checked here.
                    ServerPaymentRequest.BillingAddress1 = spdiXml.Descendants("BillingAddress1").FirstOrDefault()?.Value.ToString();
                    ServerPaymentRequest.BillingAddress2 = spdiXml.Descendants("BillingAddress2").FirstOrDefault()?.Value.ToString();
                    ServerPaymentRequest.BillingPostCode = spdiXml.Descendants("BillingPostCode").FirstOrDefault()?.Value.ToString();
                    ServerPaymentRequest.BillingCountry = spdiXml.Descendants("BillingCountry").FirstOrDefault()?.Value.ToString();
                    ServerPaymentRequest.BillingFirstnames = spdiXml.Descendants("BillingFirstnames").FirstOrDefault()?.Value.ToString();
                    ServerPaymentRequest.BillingSurname = spdiXml.Descendants("BillingSurname").FirstOrDefault()?.Value.ToString();
                    ServerPaymentRequest.BillingCity = spdiXml.Descendants("BillingCity").FirstOrDefault()?.Value.ToString();
                    ServerPaymentRequest.BillingState = spdiXml.Descendants("BillingState").FirstOrDefault()?.Value.ToString();
                    ServerPaymentRequest.CustomerEmail = spdiXml.Descendants("Email").FirstOrDefault()?.Value.ToString();
                    ServerPaymentRequest.DeliveryAddress1 = spdiXml.Descendants("DeliveryAddress1").FirstOrDefault()?.Value.ToString();
                    ServerPaymentRequest.DeliveryAddress2 = spdiXml.Descendants("DeliveryAddress2").FirstOrDefault()?.Value.ToString();
                    ServerPaymentRequest.DeliveryPostCode = spdiXml.Descendants("DeliveryPostCode").FirstOrDefault()?.Value.ToString();
                    ServerPaymentRequest.DeliveryCountry = spdiXml.Descendants("DeliveryCountry").FirstOrDefault()?.Value.ToString();
                    ServerPaymentRequest.DeliveryFirstnames = spdiXml.Descendants("DeliveryFirstnames").FirstOrDefault()?.Value.ToString();
                    ServerPaymentRequest.DeliverySurname = spdiXml.Descendants("DeliverySurname").FirstOrDefault()?.Value.ToString();
                    ServerPaymentRequest.DeliveryCity = spdiXml.Descendants("DeliveryCity").FirstOrDefault()?.Value.ToString();
                    ServerPaymentRequest.DeliveryState = spdiXml.Descendants("DeliveryState").FirstOrDefault()?.Value.ToString();
                    // These three elements are required and must be plain integers. A missing
                    // element passes null to int.Parse, which throws, and the payment is not
                    // registered.
                    ServerPaymentRequest.AllowGiftAid = int.Parse(spdiXml.Descendants("AllowGiftAid").FirstOrDefault()?.Value.ToString()); // 0 to 2
                    ServerPaymentRequest.ApplyAvsCv2 = int.Parse(spdiXml.Descendants("ApplyAvsCv2").FirstOrDefault()?.Value.ToString()); // 0 to 3
                    ServerPaymentRequest.Apply3dSecure = int.Parse(spdiXml.Descendants("Apply3dSecure").FirstOrDefault()?.Value.ToString()); // 0 to 3
                    // The status callback address is BaseUrl joined directly to a relative path.
                    // BaseUrl therefore needs its trailing slash, or its last segment runs into
                    // iParts.
                    ServerPaymentRequest.NotificationUrl = BaseUrl + "iParts/Drarator/WebServices/SagePayNotification.aspx"; // Send a status of OK or INVALID regarding this transaction
                    ServerPaymentRequest.CreateToken = 0;

                    // Create page that we going to send
                    ServerPaymentResult = integration.GetServerPaymentRequest(ServerPaymentRequest, integrationUrl);

                    // Set request and response query string in request page 
                    SagePayRequest = integration.RequestQueryString;
                    // Both query strings come from the post just made and are copied to the page
                    // members whatever status came back.
                    SagePayResponse = integration.ResponseQueryString;

                    // Only an Ok registration is stored. The status is switched to
                    // AsynchronousComplete just for the insert, so the row records that value, and
                    // it is set back to Ok afterwards. Without that reset, the session would hold
                    // AsynchronousComplete and the redirect check below would not pass.
                    if (ServerPaymentResult.Status == Opayo.IntegrationKit.Standard.ResponseStatus.Ok)
                    {
                        // We are sending 'special status' response from Server Notification
                        ServerPaymentResult.Status = Opayo.IntegrationKit.Standard.ResponseStatus.AsynchronousComplete;

                        // Insert result to table
                        using (var conn = new SqlConnection(iboAdmin.ConnectionString))
                        {
                            conn.Open();

                            using (SqlCommand command = new SqlCommand())
                            {
                                command.Connection = conn;

                                // add payment request and response data to database
                                command.CommandText = @"INSERT INTO [dbo].[tblZen_SagePay_ServerPayments]
                                                           ([VendorTxCode]
                                                           ,[Amount]
                                                           ,[Basket]
                                                           ,[BillingAddress1]
                                                           ,[BillingAddress2]
                                                           ,[BillingCity]
                                                           ,[BillingCountry]
                                                           ,[BillingFirstnames]
                                                           ,[BillingPhone]
                                                           ,[BillingPostCode]
                                                           ,[BillingState]
                                                           ,[BillingSurname]
                                                           ,[Currency]
                                                           ,[CustomerEmail]
                                                           ,[DeliveryAddress1]
                                                           ,[DeliveryAddress2]
                                                           ,[DeliveryCity]
                                                           ,[DeliveryCountry]
                                                           ,[DeliveryFirstnames]
                                                           ,[DeliveryPhone]
                                                           ,[DeliveryPostCode]
                                                           ,[DeliveryState]
                                                           ,[DeliverySurname]
                                                           ,[LastUpdated]
                                                           ,[SecurityKey]
                                                           ,[Status]
                                                           ,[StatusMessage]
                                                           ,[TransactionType]
                                                           ,[VpsTxId]
                                                           ,[OBOId]
                                                           ,[ID]
                                                           ,[CartId]
                                                           ,[RedirectUrl])
                                                     VALUES
                                                           (@VendorTxCode
                                                           ,@Amount
                                                           ,@Basket
                                                           ,@BillingAddress1
                                                           ,@BillingAddress2
                                                           ,@BillingCity
                                                           ,@BillingCountry
                                                           ,@BillingFirstnames
                                                           ,@BillingPhone
                                                           ,@BillingPostCode
                                                           ,@BillingState
                                                           ,@BillingSurname
                                                           ,@Currency
                                                           ,@CustomerEmail
                                                           ,@DeliveryAddress1
                                                           ,@DeliveryAddress2
                                                           ,@DeliveryCity
                                                           ,@DeliveryCountry
                                                           ,@DeliveryFirstnames
                                                           ,@DeliveryPhone
                                                           ,@DeliveryPostCode
                                                           ,@DeliveryState
                                                           ,@DeliverySurname
                                                           ,@LastUpdated
                                                           ,@SecurityKey
                                                           ,@Status
                                                           ,@StatusMessage
                                                           ,@TransactionType
                                                           ,@VpsTxId
                                                           ,@OBOId
                                                           ,@ID
                                                           ,@CartId
                                                           ,@RedirectUrl)";
                                // Text fields that are null become empty strings before binding.
                                // Basket and the two phone fields are not filled in this method,
                                // so they store whatever the request object holds, or an empty
                                // string.
                                command.Parameters.AddWithValue("@VendorTxCode", ServerPaymentRequest.VendorTxCode ?? string.Empty);
                                command.Parameters.AddWithValue("@Amount", ServerPaymentRequest.Amount);
                                command.Parameters.AddWithValue("@Basket", ServerPaymentRequest.Basket ?? string.Empty);
                                command.Parameters.AddWithValue("@BillingAddress1", ServerPaymentRequest.BillingAddress1 ?? string.Empty);
                                command.Parameters.AddWithValue("@BillingAddress2", ServerPaymentRequest.BillingAddress2 ?? string.Empty);
                                command.Parameters.AddWithValue("@BillingCity", ServerPaymentRequest.BillingCity ?? string.Empty);
                                command.Parameters.AddWithValue("@BillingCountry", ServerPaymentRequest.BillingCountry ?? string.Empty);
                                command.Parameters.AddWithValue("@BillingFirstnames", ServerPaymentRequest.BillingFirstnames ?? string.Empty);
                                command.Parameters.AddWithValue("@BillingPhone", ServerPaymentRequest.BillingPhone ?? string.Empty);
                                command.Parameters.AddWithValue("@BillingPostCode", ServerPaymentRequest.BillingPostCode ?? string.Empty);
                                command.Parameters.AddWithValue("@BillingState", ServerPaymentRequest.BillingState ?? string.Empty);
                                command.Parameters.AddWithValue("@BillingSurname", ServerPaymentRequest.BillingSurname ?? string.Empty);
                                command.Parameters.AddWithValue("@Currency", ServerPaymentRequest.Currency ?? string.Empty);
                                command.Parameters.AddWithValue("@CustomerEmail", ServerPaymentRequest.CustomerEmail ?? string.Empty);
                                command.Parameters.AddWithValue("@DeliveryAddress1", ServerPaymentRequest.DeliveryAddress1 ?? string.Empty);
                                command.Parameters.AddWithValue("@DeliveryAddress2", ServerPaymentRequest.DeliveryAddress2 ?? string.Empty);
                                command.Parameters.AddWithValue("@DeliveryCity", ServerPaymentRequest.DeliveryCity ?? string.Empty);
                                command.Parameters.AddWithValue("@DeliveryCountry", ServerPaymentRequest.DeliveryCountry ?? string.Empty);
                                command.Parameters.AddWithValue("@DeliveryFirstnames", ServerPaymentRequest.DeliveryFirstnames ?? string.Empty);
                                command.Parameters.AddWithValue("@DeliveryPhone", ServerPaymentRequest.DeliveryPhone ?? string.Empty);
                                command.Parameters.AddWithValue("@DeliveryPostCode", ServerPaymentRequest.DeliveryPostCode ?? string.Empty);
                                command.Parameters.AddWithValue("@DeliveryState", ServerPaymentRequest.DeliveryState ?? string.Empty);
                                command.Parameters.AddWithValue("@DeliverySurname", ServerPaymentRequest.DeliverySurname ?? string.Empty);
                                // LastUpdated is stamped in UTC at the moment of the insert.
                                command.Parameters.AddWithValue("@LastUpdated", DateTime.UtcNow);
                                // SecurityKey and StatusDetail are bound as the gateway returned
                                // them, without the empty-string fallback used for the other text
                                // fields.
                                command.Parameters.AddWithValue("@SecurityKey", ServerPaymentResult.SecurityKey);
                                // Status is bound while it still holds AsynchronousComplete.
                                command.Parameters.AddWithValue("@Status", ServerPaymentResult.Status);
                                command.Parameters.AddWithValue("@StatusMessage", ServerPaymentResult.StatusDetail);
                                command.Parameters.AddWithValue("@TransactionType", ServerPaymentRequest.TransactionType);
                                command.Parameters.AddWithValue("@VpsTxId", ServerPaymentResult.VpsTxId ?? string.Empty);
                                // OBOId takes the selected iMIS id and ID takes the logged-in one.
                                // The two are read separately and can differ.
                                command.Parameters.AddWithValue("@OBOId", Asi.Security.Utility.SecurityHelper.GetSelectedImisId());
                                command.Parameters.AddWithValue("@ID", Asi.Security.Utility.SecurityHelper.LoggedInImisId);
                                // The cart comes from a new CartManager built over the class's
                                // EntityManager, not the local em used for the party lookup.
                                command.Parameters.AddWithValue("@CartId", new CartManager(EntityManager).Cart.CartId);
                                // RedirectUrl is read from the XML only here and falls back to
                                // empty when the element is missing.
                                command.Parameters.AddWithValue("@RedirectUrl", spdiXml.Descendants("RedirectUrl").FirstOrDefault()?.Value.ToString() ?? string.Empty);

                                // If the insert throws, the catch skips the status reset, the
                                // session writes and the redirect, so only the error is recorded.
                                command.ExecuteNonQuery();
                            }
                        }

                        // Resend status to Ok
                        ServerPaymentResult.Status = Opayo.IntegrationKit.Standard.ResponseStatus.Ok;
                    }

                    // Store Server Payment Request id in session, we going to check this session later on after payment done
                    Session["Beltalia.WebToolz.SagePay.Server.VendorTxCode"] = ServerPaymentRequest.VendorTxCode;

                    // Store Server Payment Result status and status detail from request, we going to check this after payment done
                    Session["Beltalia.WebToolz.SagePay.Server.Status"] = ServerPaymentResult.Status;
                    // These session writes run for any status that reaches this point, so a failed
                    // registration also leaves its status and detail for the later check.
                    Session["Beltalia.WebToolz.SagePay.Server.StatusDetail"] = ServerPaymentResult.StatusDetail;

                    // Redirect with false does not end the response, so the page keeps processing
                    // after this call.
                    if (ServerPaymentResult.Status == Opayo.IntegrationKit.Standard.ResponseStatus.Ok)
                    {
                        // Redirect to VSPServer 3.x page  
                        Response.Redirect(ServerPaymentResult.NextUrl, false);
                    }
                }
                catch (Exception ex)
                {
                    // Any failure after parsing, whether from the party lookup, a bad number, the
                    // gateway call or the insert, is recorded with this prefix and only the
                    // exception message.
                    _errorOutputs.Add("SagePay error: " + ex.Message);
                }
            }
        }
    }
}
