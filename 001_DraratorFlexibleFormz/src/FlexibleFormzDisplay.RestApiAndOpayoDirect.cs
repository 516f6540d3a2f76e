/*
 * Turns a configured C# snippet into a REST call and runs Opayo card payments and voids from XML
 * settings. For the REST call, it fills [[...]] placeholders from form controls, session values
 * and IQA query results, and compiles the snippet into an in-memory assembly cached by its full
 * source text. It then invokes the assembly's Execute method. For a payment, it parses the XML
 * into a SagePayPaymentDetails, copies that onto a direct-payment request through
 * SagePaySetRequestData and posts it, then writes the outcome to a results table and to session.
 * For a void, it posts a void request and, on an Ok status, marks the matching row VOID through
 * SagePayVoidTransactionInImis. Payment-side failures go to _errorOutputs and void-side failures
 * to the log, but compile errors in the REST snippet are thrown.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web;
using System.Xml.Linq;
using Asi;
using Asi.iBO;
using Asi.Web.UI.WebControls;
using Microsoft.CSharp;
using Opayo.IntegrationKit.Standard;
using Opayo.IntegrationKit.Standard.Messages;
using RestSharp;
using Drarator.Library;
using Drarator.FlexibleFormz.iPartDisplay.Controls.OnExecution.SagePay;

namespace Drarator.FlexibleFormz
{
    public partial class FlexibleFormzDisplay : Asi.Web.UI.WebControls.iPartDisplayBase
    {
        // compiled REST wrapper code by its source text, as a loaded assembly stays for the life of the application
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, Assembly> _restfulApiAssemblies = new System.Collections.Concurrent.ConcurrentDictionary<string, Assembly>();

        /// <summary>
        /// control.Values is the body of the generated Execute method, so it must declare a local
        /// named response of type IRestResponse, because the template appends "return response;".
        /// Substitution writes back into control.Values itself, running controls first, then sv_
        /// and then iqa_ placeholders. The returned value is whatever the snippet's Execute
        /// returns.
        /// </summary>
        private IRestResponse RestfulApiWrapper(CoDefinition.ControlCollection control, string storedProc)
        {
            #region Get Post Data
            // The placeholder names are taken before any replacement is made, so the sv_ and iqa_
            // passes below work from the names written in the original configuration text.
            var placeholders = control.Values.ExtractFromString("[[", "]]");
            // WYSIWYG editor controls are skipped. Every other control's placeholder is "ctl_"
            // followed by its ControlId in "N" format.
            foreach (var controlData in ListControlCollectionDeSerialized.Where(i => i.Type != CoDefinition.WysiwigEditor))
            {
                var key = "ctl_" + controlData.ControlId.ToString("N");
                // The check looks for the key without brackets, but the Replace calls below only
                // change the bracketed [[ctl_...]] form.
                if (control.Values.Contains(key))
                {
                    // The textbox lookup matches on an ID equal to the same "N" string. The
                    // textbox pass runs before the dropdown pass, so if both match, the dropdown
                    // finds no placeholder left to replace.
                    if (LicScreen.FindDescendants<BusinessTextBox>().Any())
                    {
                        var textBox = LicScreen.FindDescendants<BusinessTextBox>().FirstOrDefault(i => i.ID == controlData.ControlId.ToString("N"));
                        if (textBox != null)
                            control.Values = control.Values.Replace("[[" + key + "]]", ToScriptStringContent(textBox.Text));
                    }

                    // For a dropdown, the SelectedValue is inserted, not the visible text.
                    if (LicScreen.FindDescendants<BusinessDropDownList>().Any())
                    {
                        var dropDown = LicScreen.FindDescendants<BusinessDropDownList>().FirstOrDefault(i => i.ID == controlData.ControlId.ToString("N"));
                        if (dropDown != null)
                            control.Values = control.Values.Replace("[[" + key + "]]", ToScriptStringContent(dropDown.SelectedValue));
                    }

                }

            }

            // The session key is the placeholder with every "sv_" removed, so [[sv_UserId]] reads
            // Session["UserId"]. A missing or null session value becomes an empty string. Contains
            // is used, so "sv_" need not be at the start of the name.
            if (placeholders.Any(i => i.Contains("sv_")))
            {
                foreach (var item in placeholders.Where(i => i.Contains("sv_")))
                {
                    control.Values = control.Values.Replace("[[" + item + "]]",
                            ToScriptStringContent(Session[item.Replace("sv_", String.Empty)]?.ToString() ?? String.Empty));
                }
            }

            if (placeholders.Any(i => i.Contains("iqa_")))
            {
                // Skip(4) drops the first four characters, so "iqa_X" becomes "X". The Replace
                // below rebuilds "[[iqa_" + item + "]]", so it only matches placeholders where
                // "iqa_" is at the start.
                var iqaPlaceholders = placeholders.Where(i => i.Contains("iqa_")).Select(i => String.Concat(i.Skip(4))).ToList();
                foreach (var item in iqaPlaceholders)
                {
                    control.Values = control.Values.Replace("[[iqa_" + item + "]]",
                        ToScriptStringContent(ValueFromIqaQuery(item, false, false)));
                }
            }

            #endregion

            // The snippet can rely only on these usings (RestSharp, System, System.Data.SqlClient,
            // System.Web). The Main method is compiled but never called here, because the code
            // instantiates RestApi and calls Execute directly.
            String code = @"
                                    using RestSharp;
                                    using System;
                                    using System.Data.SqlClient;
                                    using System.Web;
                                    class Program
                                    {
                                        static void Main(string[] args)
                                        {
                                            var wt = new WebToolz.RestApi();
                                            var resp = wt.Execute();

                                            Console.WriteLine(resp.Content.ToString());
                                            Console.ReadLine();
                                        }
                                    }

                                    namespace WebToolz
                                    {
                                        
                                        
                                        public class RestApi
                                        {
                                            
                                            public IRestResponse Execute()
                                            {
                                                " + control.Values +
                                        @"
                                                return response;
                                            }
                                        }
                                    }
                                                ";


            // Asks CodeDom for the .NET 4 C# compiler when building the snippet.
            var providerOptions = new Dictionary<string, string> { { "CompilerVersion", "v4.0" } };

            // GenerateInMemory means no assembly file is written, and the result is read from
            // CompilerResults.CompiledAssembly.
            CompilerParameters compilerParameters = new CompilerParameters
            {
                GenerateInMemory = true,
                GenerateExecutable = false
            };
            // Each reference is the file of the assembly containing the named type. This lets the
            // snippet use HttpContext, RestSharp, core System types, System.Data, SqlClient, iBO,
            // Asi and LINQ.
            compilerParameters.ReferencedAssemblies.Add(typeof(HttpContext).Assembly.ManifestModule.FullyQualifiedName);
            compilerParameters.ReferencedAssemblies.Add(typeof(RestClient).Assembly.ManifestModule.FullyQualifiedName);
            compilerParameters.ReferencedAssemblies.Add(typeof(Uri).Assembly.ManifestModule.FullyQualifiedName);
            compilerParameters.ReferencedAssemblies.Add(typeof(DataColumn).Assembly.ManifestModule.FullyQualifiedName);
            compilerParameters.ReferencedAssemblies.Add(typeof(SqlConnection).Assembly.ManifestModule.FullyQualifiedName);
            compilerParameters.ReferencedAssemblies.Add(typeof(iboAdmin).Assembly.ManifestModule.FullyQualifiedName);
            compilerParameters.ReferencedAssemblies.Add(typeof(Asi.AppContext).Assembly.ManifestModule.FullyQualifiedName);
            compilerParameters.ReferencedAssemblies.Add(typeof(Enumerable).Assembly.ManifestModule.FullyQualifiedName);

            Assembly compiledAssembly;
            // The cache key is the whole source after substitution, so every distinct set of
            // placeholder values causes a new compile and a new cached assembly. Identical input
            // reuses the earlier assembly.
            if (!_restfulApiAssemblies.TryGetValue(code, out compiledAssembly))
            {
                using (var csProvider = new CSharpCodeProvider(providerOptions))
                {
                    // Compilation runs outside any lock, so two requests can compile the same
                    // source at once. GetOrAdd below then returns whichever assembly was stored
                    // first, and both callers use that one.
                    var compilerResults = csProvider.CompileAssemblyFromSource(compilerParameters, code);

                    // The Errors collection also holds warnings, so the thrown message lists
                    // warnings too, joined with "<br>". An exception is thrown only when at least
                    // one entry is a real error.
                    string errors = String.Empty;
                    foreach(CompilerError error in compilerResults.Errors) {
                        errors += error.ErrorText + "<br>";
                    }
                    if (compilerResults.Errors.HasErrors) throw new Exception(errors);

                    compiledAssembly = _restfulApiAssemblies.GetOrAdd(code, compilerResults.CompiledAssembly);
                }
            }

            // The type is created by its full name. Execute takes no arguments, so Invoke is
            // passed null. An exception inside the snippet reaches the caller wrapped in a
            // TargetInvocationException.
            object restApi = compiledAssembly.CreateInstance("WebToolz.RestApi");


            MethodInfo methodInfo = restApi.GetType().GetMethod("Execute");
            return (IRestResponse)methodInfo.Invoke(restApi, null); //run response
        }

        private static string ToScriptStringContent(string value)
        {
            if (String.IsNullOrEmpty(value))
                return String.Empty;
            var sb = new StringBuilder(value.Length);
            foreach (var c in value)
            {
                if (c == '\\')
                    sb.Append("\\\\");
                else if (c == '"')
                    sb.Append("\\\"");
                else if (c == '{' || c == '}' || char.IsControl(c) || c == '\u2028' || c == '\u2029')
                    sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                else
                    sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Empty input returns silently, and unparsable XML adds one error and returns. Every field
        /// is read with Descendants by element name anywhere in the document, so the first match
        /// wins and a missing element gives null.
        /// </summary>
        private void OpayoDirectIntegrations(string spdiXmlString)
        {
            if(String.IsNullOrEmpty(spdiXmlString))
                return;
            var xml = new XDocument();
            try
            {
                xml = XDocument.Parse(spdiXmlString);
            }
            catch (System.Exception ex)
            {
                _errorOutputs.Add("SagePay DirectMethod XML: " + ex.Message);
                return;
            }

            try
            {
                // The sandbox endpoint is the default. Only a Live element that bool.TryParse
                // reads as true, such as "true" or " TRUE ", switches to the live endpoint, and
                // any other or missing value stays on sandbox.
                var url = "https://sandbox.opayo.eu.elavon.com/gateway/service/vspdirect-register.vsp";
                bool live;
                if (bool.TryParse(xml.Descendants("Live").FirstOrDefault()?.Value.ToString(), out live) && live)
                    url = "https://live.opayo.eu.elavon.com/gateway/service/vspdirect-register.vsp";

                // When an AccountType element is present, its text is used exactly as written,
                // even if it is empty.
                var accountType = "E"; //E-commerce mode by default
                if (xml.Descendants("AccountType").Any())
                    accountType = xml.Descendants("AccountType").FirstOrDefault().Value.ToString();    
                OpayoIntegration integration = new OpayoIntegration();

                var sppDetails = new SagePayPaymentDetails
                {
                    Vendor = xml.Descendants("Vendor").FirstOrDefault()?.Value.ToString(),
                    VendorTxCode = xml.Descendants("VendorTxCode").FirstOrDefault()?.Value.ToString(),
                    Currency = xml.Descendants("Currency").FirstOrDefault()?.Value.ToString(),
                    CardNumber = xml.Descendants("CardNumber").FirstOrDefault()?.Value.ToString(),
                    CV2 = xml.Descendants("CV2").FirstOrDefault()?.Value.ToString(),
                    ExpiryDate = xml.Descendants("ExpiryDate").FirstOrDefault()?.Value.ToString(),
                    CardHolder = xml.Descendants("CardHolder").FirstOrDefault()?.Value.ToString(),
                    Description = xml.Descendants("Description").FirstOrDefault()?.Value.ToString(),
                    BillingAddress1 = xml.Descendants("BillingAddress1").FirstOrDefault()?.Value.ToString(),
                    BillingPostCode = xml.Descendants("BillingPostCode").FirstOrDefault()?.Value.ToString(),
                    BillingCountry = xml.Descendants("BillingCountry").FirstOrDefault()?.Value.ToString(),
                    BillingFirstnames = xml.Descendants("BillingFirstnames").FirstOrDefault()?.Value.ToString(),
                    BillingSurname = xml.Descendants("BillingSurname").FirstOrDefault()?.Value.ToString(),
                    BillingCity = xml.Descendants("BillingCity").FirstOrDefault()?.Value.ToString(),
                    BillingState = xml.Descendants("BillingState").FirstOrDefault()?.Value.ToString(),
                    DeliveryAddress1 = xml.Descendants("DeliveryAddress1").FirstOrDefault()?.Value.ToString(),
                    DeliveryPostCode = xml.Descendants("DeliveryPostCode").FirstOrDefault()?.Value.ToString(),
                    DeliveryCountry = xml.Descendants("DeliveryCountry").FirstOrDefault()?.Value.ToString(),
                    DeliveryFirstnames = xml.Descendants("DeliveryFirstnames").FirstOrDefault()?.Value.ToString(),
                    DeliverySurname = xml.Descendants("DeliverySurname").FirstOrDefault()?.Value.ToString(),
                    DeliveryCity = xml.Descendants("DeliveryCity").FirstOrDefault()?.Value.ToString(),
                    DeliveryState = xml.Descendants("DeliveryState").FirstOrDefault()?.Value.ToString()
                };

                // AllowDecimalPoint with the invariant culture accepts "12.50" as 12.50 but
                // rejects "1,234.00", "-5" and " 12". A missing Amount passes null and throws.
                // Either failure lands in the outer catch as a "SagePay error:" message.
                string amount = xml.Descendants("Amount").FirstOrDefault()?.Value.ToString();
                sppDetails.Amount = decimal.Parse(amount, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture);

                // The card type must match exactly and case-sensitively, so "Visa" falls to
                // CardType.None.
                switch (xml.Descendants("CardType").FirstOrDefault()?.Value.ToString())
                {
                    case "VISA":
                        sppDetails.CardType = CardType.VISA; break;
                    case "MC":
                        sppDetails.CardType = CardType.MC; break;
                    case "AMEX":
                        sppDetails.CardType = CardType.AMEX; break;
                    case "JCB":
                        sppDetails.CardType = CardType.JCB; break;
                    case "DINERS":
                        sppDetails.CardType = CardType.DINERS; break;
                    default:
                        sppDetails.CardType = CardType.None;
                        break;
                }

                // An unsupported card type stops the method here, before any request is created or
                // sent.
                if(sppDetails.CardType == CardType.None)
                {
                    _errorOutputs.Add("SagePay: Card Type not supported.");
                    return;
                }

                // The request is created, filled and then sent. The audit insert and session
                // writes run only after a response comes back.
                IDirectPayment request = integration.DirectPaymentRequest();

                SagePaySetRequestData(request, sppDetails, accountType);

                IDirectPaymentResult response = integration.ProcessDirectPaymentRequest(request, url);

                // record the payment result for auditing
                using (SqlConnection conn = new SqlConnection(iboAdmin.ConnectionString))
                {
                    // The insert uses its own connection, opened per payment, and the row's
                    // CreatedOn is the database server's getdate().
                    conn.Open();
                    using (SqlCommand cmd = new SqlCommand() { Connection = conn })
                    {
                        cmd.CommandText = @"INSERT INTO [dbo].[tblZen_SagePay_Payment_Results]
                                                           ([VendorTxCode]
                                                           ,[VpsTxId]
                                                           ,[Status]
                                                           ,[StatusDetail]
                                                           ,[SecurityKey]
                                                           ,[BankAuthCode]
                                                           ,[CreatedOn])
                                                     VALUES
                                                           (@VendorTxCode
                                                           ,@VpsTxId
                                                           ,@Status
                                                           ,@StatusDetail
                                                           ,@SecurityKey
                                                           ,@BankAuthCode
                                                           ,getdate())";

                        // Null strings are replaced with empty strings, because a SqlParameter
                        // whose Value is null counts as not supplied and fails the insert.
                        cmd.Parameters.AddWithValue("@VendorTxCode", sppDetails.VendorTxCode ?? String.Empty);
                        cmd.Parameters.AddWithValue("@VpsTxId", response.VpsTxId ?? String.Empty);
                        // Status is stored as the text of its ToString value.
                        cmd.Parameters.AddWithValue("@Status", response.Status.ToString());
                        cmd.Parameters.AddWithValue("@StatusDetail", response.StatusDetail ?? String.Empty);
                        cmd.Parameters.AddWithValue("@SecurityKey", response.SecurityKey ?? String.Empty);
                        cmd.Parameters.AddWithValue("@BankAuthCode", response.BankAuthCode ?? String.Empty);

                        // If the insert throws, the session values below are never set, and the
                        // outer catch reports the error.
                        cmd.ExecuteNonQuery();               
                    }
                }

                // set to Session based on DirectMethod
                Session["Beltalia.WebToolz.SagePay.DirectMethod.Status"] = response.Status;
                // Session holds the raw Status value, not its string form, with StatusDetail
                // beside it, for later steps in the form to read.
                Session["Beltalia.WebToolz.SagePay.DirectMethod.StatusDetail"] = response.StatusDetail;

            }
            catch (System.Exception ex)
            {
                // Any failure from amount parsing through the request and the insert is collected
                // here instead of being thrown.
                _errorOutputs.Add("SagePay error: " + ex.Message);
            }
        }

        /// <summary>
        /// Copies the parsed details onto the request and fixes the protocol at V400 and the
        /// transaction type at Payment. accountType is passed in separately because it is not part
        /// of SagePayPaymentDetails.
        /// </summary>
        private void SagePaySetRequestData(IDirectPayment request, SagePayPaymentDetails sppDetails, string accountType)
        {
            request.AccountType = accountType;

            request.VpsProtocol = ProtocolVersion.V400;
            request.TransactionType = TransactionType.Payment;

            request.Vendor = sppDetails.Vendor;

            request.VendorTxCode = sppDetails.VendorTxCode;
            request.Amount = sppDetails.Amount;
            request.Currency = sppDetails.Currency;
            request.Description = sppDetails.Description;

            request.BillingSurname = sppDetails.BillingSurname;
            request.BillingFirstnames = sppDetails.BillingFirstnames;
            request.BillingAddress1 = sppDetails.BillingAddress1;
            request.BillingCity = sppDetails.BillingCity;
            request.BillingPostCode = sppDetails.BillingPostCode;
            request.BillingCountry = sppDetails.BillingCountry;
            request.BillingState = sppDetails.BillingState;

            request.DeliverySurname = sppDetails.DeliverySurname;
            request.DeliveryFirstnames = sppDetails.DeliveryFirstnames;
            request.DeliveryAddress1 = sppDetails.DeliveryAddress1;
            request.DeliveryCity = sppDetails.DeliveryCity;
            request.DeliveryPostCode = sppDetails.DeliveryPostCode;
            request.DeliveryCountry = sppDetails.DeliveryCountry;
            request.DeliveryState = sppDetails.DeliveryState;

            request.CardType = sppDetails.CardType;
            request.CardHolder = sppDetails.CardHolder;
            request.CardNumber = sppDetails.CardNumber;
            request.StartDate = sppDetails.StartDate;
            request.ExpiryDate = sppDetails.ExpiryDate;
            request.Cv2 = sppDetails.CV2;
        }

        public string SagePayRequest
        {
            get;
            set;
        }

        public string SagePayResponse
        {
            get;
            set;
        }

        public IServerPaymentResult ServerPaymentResult
        {
            get;
            set;
        }

        public IServerPayment ServerPaymentRequest
        {
            get;
            set;
        }

        public string NextPageUrl
        {
            get;
            set;
        }

        /// <summary>
        /// A failure to parse the XML goes to _errorOutputs. Every later failure goes only to the
        /// log, so a failed void does not show up in the form's error list.
        /// </summary>
        private void SagePayVoidingTransaction(string spdiXmlString)
        {
            if (String.IsNullOrEmpty(spdiXmlString))
                return;

            var xml = new XDocument();
            try
            {
                xml = XDocument.Parse(spdiXmlString);
            }
            catch (System.Exception ex)
            {
                _errorOutputs.Add("SagePay ServerIntegration XML: " + ex.Message);
                return;
            }

            try
            {
                // The endpoint is chosen by the same Live rule as the payment path: sandbox unless
                // Live parses as true.
                var url = "https://sandbox.opayo.eu.elavon.com/gateway/service/void.vsp";
                bool live;
                if (bool.TryParse(xml.Descendants("Live").FirstOrDefault()?.Value.ToString(), out live) && live)
                    url = "https://live.opayo.eu.elavon.com/gateway/service/void.vsp";                

                SagePayAdminIntegration integration = new Drarator.FlexibleFormz.iPartDisplay.Controls.OnExecution.SagePay.SagePayAdminIntegration();

                IVoidRequest request = integration.VoidRequest();

                request.VendorTxCode = xml.Descendants("VendorTxCode").FirstOrDefault()?.Value.ToString(); 
                request.SecurityKey = xml.Descendants("SecurityKey").FirstOrDefault()?.Value.ToString();
                // TxAuthNo must be an integer. A missing or non-numeric value throws here, and the
                // catch below logs it before any request is sent.
                request.TxAuthNo = int.Parse(xml.Descendants("TxAuthNo").FirstOrDefault()?.Value.ToString());
                request.Vendor = xml.Descendants("Vendor").FirstOrDefault()?.Value.ToString();
                request.VpsTxId = xml.Descendants("VpsTxId").FirstOrDefault()?.Value.ToString();

                IBasicResult response = integration.DoVoid(request, url);

                // Only an Ok status updates the local row. Any other status leaves the table
                // unchanged and logs the request fields, showing SecurityKey as "***" whenever it
                // is non-empty.
                if (response.Status == Opayo.IntegrationKit.Standard.ResponseStatus.Ok)
                {
                    // Mark the SagePay transaction as VOID in our tables
                    SagePayVoidTransactionInImis(xml.Descendants("VendorTxCode").FirstOrDefault()?.Value.ToString());
                }
                else
                {
                    log4net.ILog logger = AsiLogger.GetLogger("Beltalia.WebToolz.SagePay");
                    logger.Error("WebToolz SagePay Transaction Voiding: " + response.StatusDetail + " Data: " +
                        $"\nVendorTxCode {request.VendorTxCode}" + 
                        $"\nSecurityKey {(String.IsNullOrEmpty(request.SecurityKey) ? String.Empty : "***")}" +
                        $"\nTxAuthNo {request.TxAuthNo}" +
                        $"\nVendor {request.Vendor}" +
                        $"\nVpsTxId {request.VpsTxId}" +

                        $"\nUrl used {url}");
                }
            }
            catch (System.Exception ex)
            {
                // Exceptions from the request or the status handling are logged and not rethrown.
                log4net.ILog logger = AsiLogger.GetLogger("Beltalia.WebToolz.SagePay");
                logger.Error("WebToolz SagePay Transaction Voiding: " + ex.Message);
            }
        }

        /// <summary>
        /// Sets Status to VOID on every row whose VendorTxCode matches. When no row matches, the
        /// update changes nothing and raises no error.
        /// </summary>
        private void SagePayVoidTransactionInImis(string vendorTxCode)
        {
            string sqlQuery = "";
            try
            {
                using (SqlConnection conn = new SqlConnection(iboAdmin.ConnectionString))
                {
                    conn.Open();
                    using (SqlCommand cmd = new SqlCommand())
                    {
                        cmd.CommandText = @"UPDATE [dbo].[tblZen_SagePay_ServerPayments]
                                       SET [Status] = @Status
                                     WHERE VendorTxCode = @VendorTxCode";
                        cmd.Connection = conn;

                        // Add Parameters to Command Object
                        cmd.Parameters.AddWithValue("@VendorTxCode", vendorTxCode);
                        cmd.Parameters.AddWithValue("@Status", "VOID");

                        // sqlQuery is a readable copy of the statement, used only in the log
                        // message. Each parameter name is replaced textually with its unquoted
                        // value, and the copy is never executed.
                        sqlQuery = cmd.CommandText;
                        foreach (SqlParameter p in cmd.Parameters)
                        {
                            // Parameters are replaced in the order they were added, @VendorTxCode
                            // then @Status, and neither name is a prefix of the other.
                            sqlQuery = sqlQuery.Replace(p.ParameterName, p.Value.ToString());
                        }

                        // Execute Command
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (System.Exception ex)
            {
                // A failed update is logged together with the rebuilt query and is not reported to
                // the caller.
                log4net.ILog logger = AsiLogger.GetLogger("Beltalia.WebToolz.SagePay");
                logger.Error("WebToolz SagePay Transaction Voiding: " + ex.Message + " Query: " + sqlQuery);
            }

        }

       
    }
}
