/*
 * Connects iMIS contacts to the GoCardless REST API. The constructor reads a demo flag and an
 * encrypted token from System_Params, then sets up one HttpClient for sandbox or live. Instance
 * methods block on each call to complete a redirect flow, load customer and bank details into
 * fields, tag the customer with the iMIS id, and cancel payments or mandates or create and change
 * subscriptions, mostly from session keys and returning XML. Failures are logged and collected,
 * not thrown. Bulk payments are parsed from XML and posted on a background work item in batches a
 * minute apart, each outcome saved through a stored procedure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Web;
using Newtonsoft.Json;
using Asi;
using Asi.Soa.Core.DataContracts;
using Asi.Soa.Membership.DataContracts;
using Asi.Soa.ClientServices;
using Asi.iBO;
using log4net;
using System.Xml;
using System.IO;
using System.Data.SqlClient;
using System.Data;

using System.Threading.Tasks;
using GoCardless;
using GoCardless.Services;
using GoCardless.Exceptions;
using System.Xml.Linq;
using ConfirmRequestJson = Drarator.FlexibleFormz.Integrations.GoCardlessZ.JsonClasses.RedirectFlow.ConfirmRequest;
using ConfirmResponseJson = Drarator.FlexibleFormz.Integrations.GoCardlessZ.JsonClasses.RedirectFlow.ConfirmResponse;
using CustomerJson = Drarator.FlexibleFormz.Integrations.GoCardlessZ.JsonClasses.Customer;
using UpdateCustomerJson = Drarator.FlexibleFormz.Integrations.GoCardlessZ.JsonClasses.RedirectFlow.UpdateCustomer;
using BankAccountJson = Drarator.FlexibleFormz.Integrations.GoCardlessZ.JsonClasses.GetSingleCustomerBankAccount;
using MandateJson = Drarator.FlexibleFormz.Integrations.GoCardlessZ.JsonClasses.Mandate;
using PaymentResponseJson = Drarator.FlexibleFormz.Integrations.GoCardlessZ.JsonClasses.Payment.Response;
using CreatePaymentJson = Drarator.FlexibleFormz.Integrations.GoCardlessZ.JsonClasses.Payment.CreatePaymentRequest;
using SubscriptionRequestJson = Drarator.FlexibleFormz.Integrations.GoCardlessZ.JsonClasses.CreateSubscriptionsRequest;
using SubscriptionResponseJson = Drarator.FlexibleFormz.Integrations.GoCardlessZ.JsonClasses.CreateSubscriptionsResponse;
using SinglePaymentJson = Drarator.FlexibleFormz.Integrations.GoCardlessZ.JsonClasses.CreateSubscriptionsSinglePaymentRequest;
using GoCardlessPayment = Drarator.FlexibleFormz.Integrations.GoCardlessZ.JsonClasses.Payment.Response.Payments;
using GoCardlessSubscription = Drarator.FlexibleFormz.Integrations.GoCardlessZ.JsonClasses.CreateSubscriptionsResponse.Subscriptions;
using GoCardlessMandate = Drarator.FlexibleFormz.Integrations.GoCardlessZ.JsonClasses.Mandate.Mandates;

namespace Drarator.FlexibleFormz.Integrations.GoCardlessZ
{
    /// <summary>
    /// One instance carries both configuration (token, base address, demo flag) and the state of a
    /// single contact's redirect flow. The steps depend on order: set ImisId, load the session
    /// token and redirect flow id, confirm, then load customer or bank details or update the
    /// customer. The instance owns its HttpClient and releases it in Dispose.
    /// </summary>
    public class Init : IDisposable
    {
        private ILog _logger;
        private bool _gcInitiated = false;
        /// <summary>
        /// Every instance method sends through this client. Its headers and BaseAddress are set
        /// once in the constructor, so requests use relative paths such as "customers/" plus an id.
        /// </summary>
        private HttpClient _client = new HttpClient();
        private string _sessionToken = string.Empty;

        /// <summary>
        /// Mandate, bank account reference, scheme and date are filled by ConfirmRedirectFlow, and
        /// _reId by LoadRedirectFlowId. They stay empty until those steps succeed, so the later
        /// calls that build URLs from them depend on that order.
        /// </summary>
        private string _mandateId = string.Empty;
        private string _bankAccRefId = string.Empty;
        private string _scheme = string.Empty;
        private string _reId = string.Empty;
        /// <summary>
        /// Holds the construction time until ConfirmRedirectFlow replaces it with the redirect
        /// flow's created_at value.
        /// </summary>
        private DateTime _date = DateTime.Now;
        /// <summary>
        /// Only the trailing digits of the account number are kept, because LoadBankDetails reads
        /// account_number_ending.
        /// </summary>
        private string _accountNumber = string.Empty;
        private string _bankName = string.Empty;

        /// <summary>
        /// _goCardlessId comes from ConfirmRedirectFlow. The remaining customer fields are copied
        /// by LoadCustomerInfo and keep their empty or construction-time defaults until it
        /// succeeds.
        /// </summary>
        private string _goCardlessId = string.Empty;
        private DateTime _custCreatedAt = DateTime.Now;
        private string _email = string.Empty;
        private string _firstName = string.Empty;
        private string _lastName = string.Empty;
        private string _addressLine1 = string.Empty;
        private string _addressLine2 = string.Empty;
        private string _addressLine3 = string.Empty;
        private string _city = string.Empty;
        private string _region = string.Empty;
        private string _postalCode = string.Empty;
        private string _countryCode = string.Empty;
        private string _language = string.Empty;
        private string _swedishIdentiyNo = string.Empty;
        private string _danishIdentiyNo = string.Empty;
        /// <summary>
        /// These are read-only views of the fields above. Callers see empty strings until the
        /// matching load or confirm step has run on this instance.
        /// </summary>
        public string MandateId { get => _mandateId; }
        public string BankAccRefId { get => _bankAccRefId; }
        public string Scheme { get => _scheme; }
        public string ReId { get => _reId; }
        public DateTime MandateDate { get => _date; }
        public string AccountNumber { get => _accountNumber; }
        public string BankName { get => _bankName; }


        public string GoCardlessId { get => _goCardlessId; }
        public DateTime CustomerCreatedAt { get => _custCreatedAt; }
        public string Email { get => _email; }
        public string FirstName { get => _firstName; }
        public string LastName { get => _lastName; }
        public string AddressLine1 { get => _addressLine1; }
        public string AddressLine2 { get => _addressLine2; }
        public string AddressLine3 { get => _addressLine3; }
        public string City { get => _city; }
        public string Region { get => _region; }
        public string PostalCode { get => _postalCode; }
        public string CountryCode { get => _countryCode; }
        public string Language { get => _language; }
        public string SwedishIdentiyNo { get => _swedishIdentiyNo; }
        public string DanishIdentiyNo { get => _danishIdentiyNo; }

        /// <summary>
        /// These are readonly but assigned in the constructor. The token stays in its encrypted
        /// form here and is decrypted each time a client is built.
        /// </summary>
        private readonly string _accessToken = string.Empty;
        private readonly string _environmentUrl = string.Empty;
        /// <summary>
        /// Defaults to true and becomes false only when the Demo parameter reads exactly "0".
        /// ChangeSubscriptionInGoCardless uses it again to pick the SDK environment.
        /// </summary>
        private bool _demo = true;

        public string AccessToken { get => _accessToken; }
        public string EnvironmentUrl { get => _environmentUrl; }

        /// <summary>
        /// Used both to find the contact in ContactByImisId and to save it back in
        /// ConfirmRedirectFlow.
        /// </summary>
        private EntityManager _entityManager = new EntityManager("manager");
        /// <summary>
        /// Every message passed to ErrorReporting gathers here in order, so callers can check this
        /// list after a method returns instead of catching exceptions.
        /// </summary>
        private List<string> _errorMessages = new List<string>();
        public List<string> ErrorMessages { get => _errorMessages; }

        private string _iMisId;

        /// <summary>
        /// This must be set before ContactByImisId is first read. The contact is cached, so
        /// changing the id later does not reload it.
        /// </summary>
        public string ImisId
        {
            get { return _iMisId; }
            set { _iMisId = value; }
        }

        /// <summary>
        /// Connection failures, missing parameters and SQL errors are caught and reported.
        /// Decryption and client setup still run afterwards with whatever token and base address
        /// were read.
        /// </summary>
        public Init()
        {
            if (_gcInitiated) { return; }

            _logger = AsiLogger.GetLogger("Zentso.GoCardless");

            using (SqlConnection sqlConnection = new SqlConnection(iboAdmin.ConnectionString))
            {
                try
                {
                    sqlConnection.Open();
                    // If the parameter row is missing, ExecuteScalar returns null and ToString
                    // throws. The catch below turns that into a logged error and leaves the token
                    // and URL empty.
                    string demo = new SqlCommand("SELECT ShortValue FROM System_Params WHERE ParameterName LIKE 'Zentso.WebToolz.GoCardless.Settings.Demo'", sqlConnection).ExecuteScalar().ToString();

                    // An ordinal string compare: only "0" selects live. Any other value, such as
                    // "1" or " 0", falls to the sandbox branch.
                    if (demo.Equals("0"))
                    {
                        _accessToken = new SqlCommand("SELECT LongValue FROM System_Params WHERE ParameterName LIKE 'Zentso.WebToolz.GoCardless.Settings.TokenLive'", sqlConnection).ExecuteScalar().ToString();
                        _environmentUrl = "https://api.gocardless.com/";
                        _demo = false;
                    }
                    else
                    {
                        _accessToken = new SqlCommand("SELECT LongValue FROM System_Params WHERE ParameterName LIKE 'Zentso.WebToolz.GoCardless.Settings.TokenSandbox'", sqlConnection).ExecuteScalar().ToString();
                        _environmentUrl = "https://api-sandbox.gocardless.com/";
                    }
                }
                catch (Exception ex)
                {
                    // Parameter does not exist or could be empty
                    ErrorReporting(ex.Message);
                }
            }

            // The stored token is encrypted, so it is decrypted here before it goes into the
            // bearer header. The decrypted value is not kept in a field.
            CCrypto crypto = new CCrypto();
            var decryptedAccessToken = crypto.Decrypt(_accessToken);

            _client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", decryptedAccessToken);
            // GoCardless requires this version header on every request, and setting it on the
            // default headers covers all calls made through _client.
            _client.DefaultRequestHeaders.Add("GoCardless-Version", "2015-07-06");
            // The base addresses end in a slash, so relative paths like "payments" resolve under
            // the API root rather than replacing its last segment.
            _client.BaseAddress = new Uri(_environmentUrl);
            _client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            _gcInitiated = true;
        }



        public HttpClient Client { get => _client; }
        private PartyData _contact = null;
        /// <summary>
        /// Loaded lazily. The first read queries Party by PartyId equal to _iMisId and caches the
        /// first result, and later reads return that same object. The redirect-flow methods and the
        /// save in ConfirmRedirectFlow all work on this cached instance.
        /// </summary>
        public PartyData ContactByImisId
        {
            get
            {
                if (_contact != null) { return _contact; }

                var partyQuery = new Asi.Soa.Core.DataContracts.QueryData("Party")
                {
                    Criteria = new CriteriaDataCollection { CriteriaData.Equal("PartyId", _iMisId) }
                };

                _contact = _entityManager.Find(partyQuery).Result[0] as PartyData;
                return _contact;
            }
        }
        /// <summary>
        /// Sends a PUT to customers/{id} that writes the iMIS id into the customer's metadata. It
        /// needs _goCardlessId from ConfirmRedirectFlow, and a non-success status is only reported,
        /// not thrown.
        /// </summary>
        public void UpdateCustomerInGoCardlessWithImisId()
        {
            var requestContent = new UpdateCustomerJson.Rootobject()
            {
                customers = new UpdateCustomerJson.Customers()
                {
                    metadata = new UpdateCustomerJson.Metadata()
                    {
                        iMisId = _iMisId
                    }
                }
            };

            var requestMessage = new HttpRequestMessage(HttpMethod.Put, "customers/" + _goCardlessId)
            {
                Content = new StringContent(JsonConvert.SerializeObject(requestContent), Encoding.UTF8, "application/json")
            };

            var responseMessage = _client.SendAsync(requestMessage);
            // Blocking on the task keeps the method synchronous for its callers. The result is
            // read right after the wait.
            responseMessage.Wait();

            if (!responseMessage.Result.IsSuccessStatusCode) { ErrorReporting("A customer update error occurred"); }
        }
        /// <summary>
        /// Needs _bankAccRefId, which ConfirmRedirectFlow sets. On success it stores only the
        /// account number ending and the bank name. On failure both fields keep their previous
        /// values.
        /// </summary>
        public void LoadBankDetails()
        {
            var requestMessage = new HttpRequestMessage(HttpMethod.Get, "customer_bank_accounts/" + _bankAccRefId);
            var responseMessage = _client.SendAsync(requestMessage);
            responseMessage.Wait();

            if (responseMessage.Result.IsSuccessStatusCode)
            {
                var resultContent = responseMessage.Result.Content.ReadAsStringAsync();

                resultContent.Wait();
                var jsonResult = JsonConvert.DeserializeObject<BankAccountJson.Rootobject>(resultContent.Result);
                _accountNumber = jsonResult.customer_bank_accounts.account_number_ending;
                _bankName = jsonResult.customer_bank_accounts.bank_name;
            }
            else
            {
                ErrorReporting("Receiving bank details failed.");
            }
        }

        /// <summary>
        /// Takes the first alternate id whose type matches "GoCardlessToken", ignoring case. If
        /// there is none, the token stays empty and, unlike LoadRedirectFlowId, no error is
        /// reported.
        /// </summary>
        public void LoadSessionTokenFromContactById()
        {
            if (ContactByImisId.AlternateIds.Any(aid => aid.IdType.Equals("GoCardlessToken", StringComparison.OrdinalIgnoreCase)))
                _sessionToken = ContactByImisId.AlternateIds.Where(aid => aid.IdType.Equals("GoCardlessToken", StringComparison.OrdinalIgnoreCase)).FirstOrDefault().Id;
        }
        /// <summary>
        /// Works like the session token lookup but for "GoCardlessRE". A missing id is reported,
        /// and _reId stays empty, which later produces a redirect_flows path with no id.
        /// </summary>
        public void LoadRedirectFlowId()
        {
            if (ContactByImisId.AlternateIds.Any(aid => aid.IdType.Equals("GoCardlessRE", StringComparison.OrdinalIgnoreCase)))
                _reId = ContactByImisId.AlternateIds.Where(aid => aid.IdType.Equals("GoCardlessRE", StringComparison.OrdinalIgnoreCase)).FirstOrDefault().Id;
            else
                ErrorReporting("No redirect flow Id found");
        }

        /// <summary>
        /// Null or empty messages are ignored and return false. Any other message is logged as an
        /// error, added to ErrorMessages, and returns true, so callers can tell whether something
        /// was recorded.
        /// </summary>
        public bool ErrorReporting(string message)
        {
            if (!string.IsNullOrEmpty(message))
            {
                _logger.Error(message);
                _errorMessages.Add(message);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Completes the redirect flow by sending a POST to redirect_flows/{reId}/actions/complete
        /// with the session token. Both values must be loaded first. On success it fills the
        /// customer, mandate and bank account ids, the scheme and the date.
        /// </summary>
        public void ConfirmRedirectFlow()
        {
            var requestContent = new ConfirmRequestJson.Rootobject()
            {
                data = new ConfirmRequestJson.Data()
                {
                    session_token = _sessionToken
                }
            };

            var requestMessage = new HttpRequestMessage(HttpMethod.Post, "redirect_flows/" + _reId + "/actions/complete")
            {
                Content = new StringContent(JsonConvert.SerializeObject(requestContent), Encoding.UTF8, "application/json")
            };

            var responseMessage = _client.SendAsync(requestMessage);
            responseMessage.Wait();

            if (responseMessage.Result.IsSuccessStatusCode)
            {
                var resultContent = responseMessage.Result.Content.ReadAsStringAsync();
                resultContent.Wait();
                var jsonResult = JsonConvert.DeserializeObject<ConfirmResponseJson.Rootobject>(resultContent.Result);
                // The response echoes the session token. The ids are taken only when it equals the
                // one loaded from the contact. On a mismatch they stay empty and an error is
                // recorded.
                if (_sessionToken.Equals(jsonResult.redirect_flows.session_token))
                {
                    _goCardlessId = jsonResult.redirect_flows.links.customer;
                    _mandateId = jsonResult.redirect_flows.links.mandate;
                    _bankAccRefId = jsonResult.redirect_flows.links.customer_bank_account;
                    // A null scheme becomes an empty string so the Scheme property never returns
                    // null from this path.
                    _scheme = jsonResult.redirect_flows.scheme ?? string.Empty;
                    _date = jsonResult.redirect_flows.created_at;
                }
                else
                {
                    ErrorReporting("Session token does not match our records");
                }

                // Runs on any successful response, even after a token mismatch. It saves the
                // cached contact through EntityManager, and nothing in this method changes the
                // contact before the save.
                var results = _entityManager.Update<PartyData>(ContactByImisId);

                if (!results.IsValid) ErrorReporting($"Error saving contact: {results.ValidationResults.Summary}");
            }
            else
            {
                ErrorReporting("A confirmation error occurred");
            }
        }

        /// <summary>
        /// Needs _goCardlessId from ConfirmRedirectFlow. Each field is overwritten with the JSON
        /// value, so a field absent from the response becomes null instead of keeping its empty
        /// default.
        /// </summary>
        public void LoadCustomerInfo()
        {
            var requestMessage = new HttpRequestMessage(HttpMethod.Get, "customers/" + _goCardlessId);
            var responseMessage = _client.SendAsync(requestMessage);
            responseMessage.Wait();

            if (responseMessage.Result.IsSuccessStatusCode)
            {
                var resultContent = responseMessage.Result.Content.ReadAsStringAsync();

                resultContent.Wait();
                var jsonResult = JsonConvert.DeserializeObject<CustomerJson.Rootobject>(resultContent.Result);

                _custCreatedAt = jsonResult.customers.created_at;
                _email = jsonResult.customers.email;
                _firstName = jsonResult.customers.given_name;
                _lastName = jsonResult.customers.family_name;
                _addressLine1 = jsonResult.customers.address_line1;
                _addressLine2 = jsonResult.customers.address_line2;
                _addressLine3 = jsonResult.customers.address_line3;
                _city = jsonResult.customers.city;
                _region = jsonResult.customers.region;
                _postalCode = jsonResult.customers.postal_code;
                _countryCode = jsonResult.customers.country_code;
                _language = jsonResult.customers.language;
                _swedishIdentiyNo = jsonResult.customers.swedish_identity_number;
                _danishIdentiyNo = jsonResult.customers.danish_identity_number;
            }
            else
            {
                ErrorReporting("An error occured whilst trying to receive GoCardless customer details");
            }
        }

        /// <summary>
        /// Reads the payment id from the session and sends a POST to payments/{id}/actions/cancel.
        /// It always returns an XML string: a fixed error document when the id is missing,
        /// otherwise a GoCardless root holding PaymentId and Status.
        /// </summary>
        public string CancelPaymentInGoCardless()
        {
            var paymentId = HttpContext.Current.Session["ZenDebit.PaymentId"]?.ToString();
            if (string.IsNullOrEmpty(paymentId))
                return "<GoCardless><Status>Error</Status><Message>Session parameter ZenDebit.MandateId is missing.</Message></GoCardless>";

            var requestMessage = new HttpRequestMessage(HttpMethod.Post, "payments/" + paymentId + "/actions/cancel");
            var responseMessage = _client.SendAsync(requestMessage);
            responseMessage.Wait();

            // The body is read whatever the status, because the failure branch puts the raw
            // response text into the error report.
            var resultContent = responseMessage.Result.Content.ReadAsStringAsync();

            resultContent.Wait();

            XmlDocument xmlDoc = new XmlDocument();
            XmlDeclaration xmldecl;
            // The declaration says UTF-16, which matches the encoding XmlWriter reports when it
            // writes into the StringWriter below.
            xmldecl = xmlDoc.CreateXmlDeclaration("1.0", "UTF-16", null);
            // The document has no element yet, so root is null, and InsertBefore with a null
            // reference appends the declaration as the first node.
            XmlElement root = xmlDoc.DocumentElement;
            xmlDoc.InsertBefore(xmldecl, root);
            XmlElement gcXmlResult = xmlDoc.CreateElement(string.Empty, "GoCardless", string.Empty);
            xmlDoc.AppendChild(gcXmlResult);

            // On success the payment id and status come from the API's response. For example, a
            // cancelled payment yields a PaymentId element with the returned id and a Status
            // element with the returned status.
            if (responseMessage.Result.IsSuccessStatusCode)
            {
                var jsonResult = JsonConvert.DeserializeObject<PaymentResponseJson.Rootobject>(resultContent.Result);
                GoCardlessPayment gcPayment = jsonResult.payments;

                XmlElement _paymentId = xmlDoc.CreateElement(string.Empty, "PaymentId", string.Empty);
                XmlText _paymentIdText = xmlDoc.CreateTextNode(gcPayment.id);
                _paymentId.AppendChild(_paymentIdText);
                gcXmlResult.AppendChild(_paymentId);

                XmlElement _status = xmlDoc.CreateElement(string.Empty, "Status", string.Empty);
                XmlText _statusText = xmlDoc.CreateTextNode(gcPayment.status);
                _status.AppendChild(_statusText);
                gcXmlResult.AppendChild(_status);
            }
            else
            {
                // On failure the id from the session is echoed with the literal Status "Error", so
                // callers always get the same two elements.
                XmlElement _paymentId = xmlDoc.CreateElement(string.Empty, "PaymentId", string.Empty);
                XmlText _paymentIdText = xmlDoc.CreateTextNode(paymentId);
                _paymentId.AppendChild(_paymentIdText);
                gcXmlResult.AppendChild(_paymentId);

                XmlElement _status = xmlDoc.CreateElement(string.Empty, "Status", string.Empty);
                XmlText _statusText = xmlDoc.CreateTextNode("Error");
                _status.AppendChild(_statusText);
                gcXmlResult.AppendChild(_status);


                ErrorReporting(resultContent.Result + "\n<br>Cancellation of mandate in GoCardless failed for Mandate Ref " + paymentId);
            }
            // XmlWriter buffers its output, so Flush must run before the StringWriter's text is
            // read. Without it the returned string could be incomplete.
            StringWriter sw = new StringWriter();
            XmlWriter xw = XmlWriter.Create(sw);
            xmlDoc.WriteTo(xw);
            xw.Flush();

            return sw.GetStringBuilder().ToString();
        }

        /// <summary>
        /// Works like CancelPaymentInGoCardless but reads ZenDebit.MandateId, sends a POST to
        /// mandates/{id}/actions/cancel, and returns MandateId and Status elements.
        /// </summary>
        public string CancelMandateInGoCardless()
        {
            var mandateId = HttpContext.Current.Session["ZenDebit.MandateId"]?.ToString();
            if (string.IsNullOrEmpty(mandateId))
                return "<GoCardless><Status>Error</Status><Message>Session parameter ZenDebit.MandateId is missing.</Message></GoCardless>";

            var requestMessage = new HttpRequestMessage(HttpMethod.Post, "mandates/" + mandateId + "/actions/cancel");
            var responseMessage = _client.SendAsync(requestMessage);
            responseMessage.Wait();

            var resultContent = responseMessage.Result.Content.ReadAsStringAsync();

            resultContent.Wait();

            XmlDocument xmlDoc = new XmlDocument();
            XmlDeclaration xmldecl;
            xmldecl = xmlDoc.CreateXmlDeclaration("1.0", "UTF-16", null);
            XmlElement root = xmlDoc.DocumentElement;
            xmlDoc.InsertBefore(xmldecl, root);
            XmlElement gcXmlResult = xmlDoc.CreateElement(string.Empty, "GoCardless", string.Empty);
            xmlDoc.AppendChild(gcXmlResult);

            if (responseMessage.Result.IsSuccessStatusCode)
            {
                var jsonResult = JsonConvert.DeserializeObject<MandateJson.Rootobject>(resultContent.Result);
                GoCardlessMandate gcMandate = jsonResult.mandates;

                XmlElement _mandateId = xmlDoc.CreateElement(string.Empty, "MandateId", string.Empty);
                XmlText _mandateIdText = xmlDoc.CreateTextNode(gcMandate.id);
                _mandateId.AppendChild(_mandateIdText);
                gcXmlResult.AppendChild(_mandateId);

                XmlElement _status = xmlDoc.CreateElement(string.Empty, "Status", string.Empty);
                XmlText _statusText = xmlDoc.CreateTextNode(gcMandate.status);
                _status.AppendChild(_statusText);
                gcXmlResult.AppendChild(_status);
            }
            else
            {
                XmlElement _mandateId = xmlDoc.CreateElement(string.Empty, "MandateId", string.Empty);
                XmlText _mandateIdText = xmlDoc.CreateTextNode(mandateId);
                _mandateId.AppendChild(_mandateIdText);
                gcXmlResult.AppendChild(_mandateId);

                XmlElement _status = xmlDoc.CreateElement(string.Empty, "Status", string.Empty);
                XmlText _statusText = xmlDoc.CreateTextNode("Error");
                _status.AppendChild(_statusText);
                gcXmlResult.AppendChild(_status);


                ErrorReporting(resultContent.Result + "\n<br>Cancellation of mandate in GoCardless failed for Mandate Ref " + mandateId);
            }
            StringWriter sw = new StringWriter();
            XmlWriter xw = XmlWriter.Create(sw);
            xmlDoc.WriteTo(xw);
            xw.Flush();

            return sw.GetStringBuilder().ToString();
        }
        
        /// <summary>
        /// Creates its own Init, so the HTTP client and token do not depend on the request that
        /// queued it. It posts each Payment element to the payments endpoint in batches of
        /// RateLimit, waits a minute between batches, and records every outcome against one shared
        /// batch number.
        /// </summary>
        static async Task SetupPaymentsInBulkAsync(XDocument gcPaymentsXml, System.Threading.CancellationToken cancellationToken)
        {
            try
            {
                using (var goCardless = new Init())
                {
                    // Taken once per run, so every row written for this run shares the same batch
                    // number.
                    int batchNo = SetupPaymentsInBulkGetBatchNo();
                    // Taken once, so all rows of the run carry the same execution time even when
                    // batches span several minutes.
                    DateTime executionDate = DateTime.Now;
                    List<XElement> payments = gcPaymentsXml.Descendants("Payment").ToList();
                    int rateLimit = 500;

                    // Uses the first RateLimit element found anywhere in the document. A
                    // non-numeric value makes int.Parse throw, which the outer catch logs before
                    // any payment is sent.
                    if (gcPaymentsXml.Descendants("RateLimit").Any())
                        rateLimit = int.Parse(gcPaymentsXml.Descendants("RateLimit").FirstOrDefault().Value);

                    if (rateLimit <= 0)
                        throw new ArgumentOutOfRangeException("RateLimit", "RateLimit must be greater than zero.");

                    // Rounds the division up. For example, 1201 payments with a limit of 500 give
                    // (1201 + 499) / 500 = 3 batches of 500, 500 and 201, and zero payments give
                    // zero batches.
                    int batchCount = (payments.Count + rateLimit - 1) / rateLimit;

                    for (int batchIndex = 0; batchIndex < batchCount; batchIndex++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        foreach (XElement payment in payments.Skip(batchIndex * rateLimit).Take(rateLimit))
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            // Read before the inner try. A Payment without a SEQN element throws
                            // here and ends the whole run through the outer catch, instead of
                            // being recorded as a single failed row.
                            string seqn = payment.Element("SEQN").Value;

                            try
                            {
                                // The amount must be a whole integer in the currency's minor unit
                                // and is sent unchanged, unlike the subscription methods, which
                                // multiply by 100.
                                int amount = int.Parse(payment.Element("Amount").Value);
                                string mandate = payment.Element("Mandate").Value;
                                string currency = payment.Element("Currency").Value;
                                // Parsed with the current culture. Only the date part is sent, as
                                // yyyy-MM-dd.
                                DateTime chargeDate = DateTime.Parse(payment.Element("ChargeDate").Value);
                                string description = payment.Element("Description").Value;

                                // The SEQN goes into the payment's metadata so the created payment
                                // can be traced back to the source row.
                                var requestContent = new CreatePaymentJson.RootObject
                                {
                                    payments = new CreatePaymentJson.Payments
                                    {
                                        amount = amount,
                                        links = new CreatePaymentJson.Links { mandate = mandate },
                                        currency = currency,
                                        description = description,
                                        metadata = new CreatePaymentJson.Metadata { seqn = seqn },
                                        charge_date = chargeDate.Date.ToString("yyyy-MM-dd")
                                    }
                                };

                                string requestContentSerialized = JsonConvert.SerializeObject(requestContent);

                                // The request and response are disposed after each payment, so one
                                // batch does not hold hundreds of open responses.
                                using (var request = new HttpRequestMessage(HttpMethod.Post, "payments")
                                {
                                    Content = new StringContent(requestContentSerialized, Encoding.UTF8, "application/json")
                                })
                                using (var response = await goCardless.Client.SendAsync(request, cancellationToken).ConfigureAwait(false))
                                {
                                    string result = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                                    // Success records the returned payment id and status. A
                                    // non-success response records an empty reference and the raw
                                    // response body as the status.
                                    if (response.IsSuccessStatusCode)
                                    {
                                        var jsonResult = JsonConvert.DeserializeObject<PaymentResponseJson.Rootobject>(result);
                                        GoCardlessPayment paymentResult = jsonResult.payments;
                                        SetupPaymentsInBulkResponse(batchNo, seqn, paymentResult.id, paymentResult.status, executionDate);
                                    }
                                    else
                                    {
                                        SetupPaymentsInBulkResponse(batchNo, seqn, string.Empty, result, executionDate);
                                    }
                                }
                            }
                            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                            {
                                // Only cancellation from the host's token is rethrown to end the
                                // run. Any other exception, including an
                                // OperationCanceledException from an HTTP timeout, falls to the
                                // next catch and is recorded for this SEQN while the loop
                                // continues.
                                throw;
                            }
                            catch (Exception ex)
                            {
                                SetupPaymentsInBulkResponse(batchNo, seqn, string.Empty, ex.Message, executionDate);
                            }
                        }

                        // The wait runs only between batches, so the last batch ends without a
                        // delay. Cancelling during the wait throws, and the outer handler swallows
                        // it.
                        if (batchIndex + 1 < batchCount)
                            await Task.Delay(TimeSpan.FromMinutes(1), cancellationToken).ConfigureAwait(false);
                    }
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Hosting environment is shutting down — exit cleanly.
            }
            catch (Exception ex)
            {
                // The method is static and its Init instance may already be disposed here, so a
                // fresh logger with the same name is requested.
                AsiLogger.GetLogger("Zentso.GoCardless").Error("GoCardless bulk payment setup failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the largest batch number in the log table plus one. On an empty table MAX yields
        /// DBNull, whose string is empty, so the result is 1.
        /// </summary>
        private static int SetupPaymentsInBulkGetBatchNo()
        {
            int lastBatchNo = 0;

            using (var sqlConnection = new SqlConnection(iboAdmin.ConnectionString))
            {
                sqlConnection.Open();
                using (SqlCommand cmd = new SqlCommand("SELECT MAX(Batch) FROM [tblZen_GC_LogBulkPaymentsSetup]", sqlConnection))
                {
                    string lastBatchNoDB = cmd.ExecuteScalar()?.ToString();

                    if (!string.IsNullOrEmpty(lastBatchNoDB))
                        lastBatchNo = int.Parse(lastBatchNoDB);
                }
            }

            return ++lastBatchNo;
        }

        /// <summary>
        /// Opens a new connection for each payment and passes the outcome to the stored procedure.
        /// The status argument carries either the API status, the raw error body or an exception
        /// message.
        /// </summary>
        private static void SetupPaymentsInBulkResponse(int batchNo, string seqn, string paymentRef, string status, DateTime executionDate)
        {
            using (var sqlConnection = new SqlConnection(iboAdmin.ConnectionString))
            {
                sqlConnection.Open();
                using (SqlCommand cmd = new SqlCommand("spZen_Gc_SetupPaymentsResponse", sqlConnection) { CommandType = CommandType.StoredProcedure })
                {
                    cmd.Parameters.AddWithValue("@SEQN", seqn);
                    cmd.Parameters.AddWithValue("@PaymentRef", paymentRef);
                    cmd.Parameters.AddWithValue("@Status", status);
                    cmd.Parameters.AddWithValue("@Batch", batchNo);
                    cmd.Parameters.AddWithValue("@Date", executionDate);

                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Checks and parses the XML, then queues the work and returns at once. Errors in the input
        /// come back as strings in the list, while outcomes of individual payments go only to the
        /// log table.
        /// </summary>
        public List<string> SetupPaymentsInBulk(string goCardlessPayments)
        {
            List<string> result = new List<string>();

            if (string.IsNullOrEmpty(goCardlessPayments))
            {
                result.Add("GoCardless Setup Payments in Bulk: No definition has been provided.");
                return result;
            }

            XDocument gcPaymentsXml = new XDocument();
            try
            {
                gcPaymentsXml = XDocument.Parse(goCardlessPayments);
            }
            catch (Exception ex)
            {
                // The inner exception, if any, is added after a line break so the caller sees the
                // full parse failure.
                result.Add($"GoCardless Setup Payments in Bulk XML: {ex.Message}<br>{ex.InnerException}");
                return result;
            }

            // Run off the request thread, as batches are spaced a minute apart to respect the API's rate limit.
            System.Web.Hosting.HostingEnvironment.QueueBackgroundWorkItem(
                cancellationToken => SetupPaymentsInBulkAsync(gcPaymentsXml, cancellationToken));

            // An empty list means only that the work item was queued. It does not mean any payment
            // succeeded.
            return result;
        }

        /// <summary>
        /// Uses the GoCardless SDK instead of _client. It changes the subscription's amount to the
        /// session amount times 100, so "25" becomes 2500, and returns the HTTP status code name.
        /// Only ApiException is caught, so a non-integer amount such as "25.50" throws
        /// FormatException to the caller.
        /// </summary>
        public string ChangeSubscriptionInGoCardless()
        {
            var subscriptionAmount = HttpContext.Current.Session["ZenDebit.Subscription.Amount"]?.ToString();
            var subscriptionId = HttpContext.Current.Session["ZenDebit.Subscription.Id"]?.ToString();

            try
            {
                // A new SDK client is built on each call from the decrypted token, with _demo
                // choosing the sandbox or live address.
                var gcClient = GoCardlessClient.Create(new CCrypto().Decrypt(_accessToken),
                                                _demo ? "https://api-sandbox.gocardless.com/" : "https://api.gocardless.com/",
                                                null);

                var updateRequest = new SubscriptionUpdateRequest()
                {
                    Amount = int.Parse(subscriptionAmount) * 100
                };

                var updateTask = gcClient.Subscriptions.UpdateAsync(subscriptionId, updateRequest);

                // GetAwaiter().GetResult() blocks the same way as Wait elsewhere but rethrows the
                // ApiException itself rather than an AggregateException, so the catch below can
                // see it.
                var result = updateTask.GetAwaiter().GetResult().ResponseMessage.StatusCode;
                return result.ToString();
            }
            catch (ApiException ae)
            {
                // The API's individual errors are joined with commas for the log, while the caller
                // gets the exception message.
                ErrorReporting(string.Join(",", ae.Errors));
                return ae.Message;
            }
        }

        /// <summary>
        /// Reads five session keys and returns a fixed error XML for the first missing one, checked
        /// in the order mandate, amount, product code, interval. Currency is optional and falls
        /// back to GBP. The method posts to subscriptions and returns the resulting subscription as
        /// XML.
        /// </summary>
        public string SetupSubscriptionInGoCardless()
        {
            var subscriptionInterval = HttpContext.Current.Session["ZenDebit.Subscription.Interval"]?.ToString();
            var subscriptionAmount = HttpContext.Current.Session["ZenDebit.Subscription.Amount"]?.ToString();
            var subscriptionProductCode = HttpContext.Current.Session["ZenDebit.Subscription.ProductCode"]?.ToString();
            var subscriptionCurrencyCode = HttpContext.Current.Session["ZenDebit.Subscription.CurrencyCode"]?.ToString();
            var subscriptionMandateId = HttpContext.Current.Session["ZenDebit.Subscription.MandateId"]?.ToString();

            if (string.IsNullOrEmpty(subscriptionMandateId))
                return "<GoCardless><Status>Error</Status><Message>MandateId is missing.</Message></GoCardless>";
            if (string.IsNullOrEmpty(subscriptionAmount))
                return "<GoCardless><Status>Error</Status><Message>Amount is missing.</Message></GoCardless>";
            if (string.IsNullOrEmpty(subscriptionProductCode))
                return "<GoCardless><Status>Error</Status><Message>ProductCode is missing.</Message></GoCardless>";
            if (string.IsNullOrEmpty(subscriptionInterval))
                return "<GoCardless><Status>Error</Status><Message>Interval is missing.</Message></GoCardless>";

            if (string.IsNullOrEmpty(subscriptionCurrencyCode))
                subscriptionCurrencyCode = "GBP";

            object requestContent;

            // Only the exact, case-sensitive value "oneoff" picks the single-payment body, which
            // has no interval_unit. Any other interval string is passed through as interval_unit.
            if (subscriptionInterval.Equals("oneoff"))
                requestContent = new SinglePaymentJson.Rootobject()
                {
                    subscriptions = new SinglePaymentJson.Subscriptions()
                    {
                        amount = (int.Parse(subscriptionAmount) * 100).ToString(),
                        currency = subscriptionCurrencyCode,
                        metadata = new SinglePaymentJson.Metadata()
                        {
                            productCode = subscriptionProductCode
                        },
                        links = new SinglePaymentJson.Links()
                        {
                            mandate = subscriptionMandateId
                        }
                    }
                };
            else
                requestContent = new SubscriptionRequestJson.Rootobject()
                {
                    subscriptions = new SubscriptionRequestJson.Subscriptions()
                    {
                        amount = (int.Parse(subscriptionAmount) * 100).ToString(),
                        currency = subscriptionCurrencyCode,
                        interval_unit = subscriptionInterval,
                        metadata = new SubscriptionRequestJson.Metadata()
                        {
                            productCode = subscriptionProductCode
                        },
                        links = new SubscriptionRequestJson.Links()
                        {
                            mandate = subscriptionMandateId
                        }
                    }
                };

            var serializedContent = JsonConvert.SerializeObject(requestContent);

            var requestMessage = new HttpRequestMessage(HttpMethod.Post, "subscriptions")
            {
                Content = new StringContent(serializedContent, Encoding.UTF8, "application/json")
            };

            var responseMessage = _client.SendAsync(requestMessage);
            responseMessage.Wait();

            // The body is read before the status check because both branches may need it: the
            // success branch parses it and the failure branch logs it.
            var resultContent = responseMessage.Result.Content.ReadAsStringAsync();
            resultContent.Wait();

            XmlDocument xmlDoc = new XmlDocument();
            XmlDeclaration xmldecl = xmlDoc.CreateXmlDeclaration("1.0", "UTF-16", null);
            XmlElement root = xmlDoc.DocumentElement;
            xmlDoc.InsertBefore(xmldecl, root);
            XmlElement gcXmlResult = xmlDoc.CreateElement(string.Empty, "GoCardless", string.Empty);
            xmlDoc.AppendChild(gcXmlResult);

            if (responseMessage.Result.IsSuccessStatusCode)
            {
                var jsonResult = JsonConvert.DeserializeObject<SubscriptionResponseJson.Rootobject>(resultContent.Result);
                GoCardlessSubscription gcSubscriptions = jsonResult.subscriptions;

                XmlElement _status = xmlDoc.CreateElement(string.Empty, "Status", string.Empty);
                XmlText _statusText = xmlDoc.CreateTextNode(gcSubscriptions.status);
                _status.AppendChild(_statusText);
                gcXmlResult.AppendChild(_status);

                XmlElement _subscriptionsId = xmlDoc.CreateElement(string.Empty, "SubscriptionsId", string.Empty);
                XmlText _subscriptionsIdText = xmlDoc.CreateTextNode(gcSubscriptions.id);
                _subscriptionsId.AppendChild(_subscriptionsIdText);
                gcXmlResult.AppendChild(_subscriptionsId);

                XmlElement _amount = xmlDoc.CreateElement(string.Empty, "Amount", string.Empty);
                // Converts the returned minor units back to whole units, so 1200 is shown as 12.
                XmlText _amountText = xmlDoc.CreateTextNode((gcSubscriptions.amount / 100).ToString());
                _amount.AppendChild(_amountText);
                gcXmlResult.AppendChild(_amount);

                XmlElement _startDate = xmlDoc.CreateElement(string.Empty, "StartDate", string.Empty);
                XmlText _startDateText = xmlDoc.CreateTextNode(gcSubscriptions.start_date);
                _startDate.AppendChild(_startDateText);
                gcXmlResult.AppendChild(_startDate);

                XmlElement _name = xmlDoc.CreateElement(string.Empty, "Name", string.Empty);
                XmlText _nameText = xmlDoc.CreateTextNode(gcSubscriptions.name ?? string.Empty);
                _name.AppendChild(_nameText);
                gcXmlResult.AppendChild(_name);

                XmlElement _intervalUnit = xmlDoc.CreateElement(string.Empty, "IntervalUnit", string.Empty);
                XmlText _intervalUnitText = xmlDoc.CreateTextNode(gcSubscriptions.interval_unit);
                _intervalUnit.AppendChild(_intervalUnitText);
                gcXmlResult.AppendChild(_intervalUnit);

                XmlElement _dayOfMonth = xmlDoc.CreateElement(string.Empty, "DayOfMonth", string.Empty);
                // day_of_month may be null, and an empty string keeps the element present with no
                // text.
                XmlText _dayOfMonthText = xmlDoc.CreateTextNode(gcSubscriptions.day_of_month?.ToString() ?? string.Empty);
                _dayOfMonth.AppendChild(_dayOfMonthText);
                gcXmlResult.AppendChild(_dayOfMonth);

                XmlElement _productCode = xmlDoc.CreateElement(string.Empty, "ProductCode", string.Empty);
                // The product code is taken from the session, not from the response, so it always
                // matches what this call sent.
                XmlText _productCodeText = xmlDoc.CreateTextNode(subscriptionProductCode);
                _productCode.AppendChild(_productCodeText);
                gcXmlResult.AppendChild(_productCode);
            }
            else
            {
                XmlElement _status = xmlDoc.CreateElement(string.Empty, "Status", string.Empty);
                XmlText _statusText = xmlDoc.CreateTextNode("Error");
                _status.AppendChild(_statusText);
                gcXmlResult.AppendChild(_status);

                // The message uses the _mandateId field set by ConfirmRedirectFlow, not the
                // session mandate id sent in the request, so it is empty unless that step ran on
                // this instance.
                ErrorReporting(resultContent.Result + "\n<br>Creation of subscription in GoCardless failed for Mandate Ref " + _mandateId);
            }

            StringWriter sw = new StringWriter();
            XmlWriter xw = XmlWriter.Create(sw);
            xmlDoc.WriteTo(xw);
            xw.Flush();

            return sw.GetStringBuilder().ToString();
        }

        /// <summary>
        /// The standard dispose pattern. Finalization is suppressed because the only resource, the
        /// HttpClient, has already been released.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        protected virtual void Dispose(bool disposing)
        {
            // The client is disposed whatever the flag, and after that no instance method can send
            // a request.
            _client.Dispose();
        }

        private static readonly List<Type> serializableComboOrderKnowntypes = new List<Type>
        {
            typeof(Asi.Soa.Commerce.DataContracts.ItemSetItemData),
            typeof(Asi.Soa.Fundraising.DataContracts.GiftOrderLineData),
            typeof(Asi.Soa.Fundraising.DataContracts.GiftItemData),
            typeof(Asi.Soa.Events.DataContracts.EventOrderLineData),
            typeof(Asi.Soa.Events.DataContracts.EventFunctionOrderLineData)
        };
    }
}
