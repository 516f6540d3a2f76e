/*
 * Charges stored card references through the Payflow Pro gateway and records the matching dues
 * payments in iMIS. PayOfDuesAutomatically reads every row of the vZen_PFP_Collect_and_PayOff view
 * and charges it with CreateReferenceTransaction. Only an approved charge goes on to PayOfDues,
 * which posts the payment against the contact's subscription in a daily batch. Each row's outcome
 * is then written back to ZenGc_PayPlan on the same connection. Both helpers return response
 * objects rather than throwing, so the loop reads their Error and Result fields to choose the
 * status.
 */
using log4net;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Web;
using System.Web.Configuration;
using System.Web.Script.Serialization;
using System.Web.Services;
using Asi.iBO;
using Asi.iBO.ContactManagement;
using Asi.iBO.Financials;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Drarator.Library; 

namespace Drarator.FlexibleFormz.WebServices
{
    /// <summary>
    /// The ScriptService attribute lets browser script call these web methods as well as SOAP
    /// clients, so the response classes below are also serialized to JSON.
    /// </summary>
    [WebService(Namespace = "https://services.example/payflowpro")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    [System.Web.Script.Services.ScriptService]
    public class Dues : System.Web.Services.WebService
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Outcome of posting dues in iMIS; Error set to true means one or more messages were
        /// appended to ErrorMessage.
        /// </summary>
        [Serializable]
        public class DuesResponse
        {
            public bool Error { get; set; }
            public string ErrorMessage { get; set; }
        }
        [Serializable]
        public class PayFlowProResponse
        {
            /// <summary>
            /// Result holds the gateway's RESULT code, where 0 means approved; this code also uses
            /// 9999 for no gateway answer and an exception's HResult for a local failure.
            /// </summary>
            public int Result { get; set; }
            public string PnRef { get; set; }
            public string RespMsg { get; set; }
            public string AuthCode { get; set; }
            public string AvsAddr { get; set; }
            public string AvsZip { get; set; }
            public string Iavs { get; set; }
            public string FraudPreFpsMsg { get; set; }
            public string FraudPostFpsMsg { get; set; }
            public string Error { get; set; }
        }
        [WebMethod(EnableSession = true)]
        public void PayOfDuesAutomatically()
        {
            try
            {
                // MultipleActiveResultSets is needed because the UPDATE below runs on this
                // connection while the view's reader is still open; without it ExecuteNonQuery
                // would fail for every row.
                using (var conn = new SqlConnection(new SqlConnectionStringBuilder(iboAdmin.ConnectionString) { MultipleActiveResultSets = true }.ConnectionString))
                {
                    conn.Open();
                    using (SqlCommand cmd = new SqlCommand("SELECT * " +
                                                           "FROM vZen_PFP_Collect_and_PayOff",
                                                            conn))
                    {
                        using (SqlDataReader dr = cmd.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                // The card is charged before anything is written to iMIS. An
                                // exception here, such as a PPAmount that won't parse, escapes to
                                // the outer catch and ends the run, so the remaining rows are left
                                // for a later call.
                                PayFlowProResponse payFlowProResult = CreateReferenceTransaction(dr["GatewayCode"].ToString(), dr["ReferenceTransactionId"].ToString(), Double.Parse(dr["PPAmount"].ToString()), dr["BillToId"].ToString());
                                // A fresh response has Error false, so a declined charge keeps the
                                // gateway-based status chosen below.
                                DuesResponse dueResponse = new DuesResponse();
                                try
                                {
                                    // Only Result 0 (approved) posts the dues. Substring(1, 10)
                                    // passes the ten characters after the first one of the
                                    // reference id as the payment number; an id shorter than
                                    // eleven characters throws and is caught just below.
                                    if(payFlowProResult.Result == 0)
                                        dueResponse = PayOfDues(dr["ID"].ToString(), dr["BillToId"].ToString(), dr["Product_Code"].ToString(), dr["CashAccount"].ToString(), Double.Parse(dr["PPAmount"].ToString()), dr["ReferenceTransactionId"].ToString().Substring(1, 10), DateTime.Parse(dr["PaidThroughDate"].ToString()));
                                }
                                catch (Exception ex)
                                {
                                    // Charged, but its dues not paid off: the row is still marked below
                                    dueResponse.Error = true;
                                    Log.Error(ex);
                                }

                                using (SqlCommand updateCommand = new SqlCommand(@"UPDATE ZenGc_PayPlan
                                                                            SET

                                                                                PPStatus = @status,
                                                                                PPRef = @Reference
                                                                            WHERE

                                                                                ID = @ID AND SEQN = @SEQN", conn))
                                {
                                    // PnRef is null when the gateway sent no transaction response,
                                    // for example when the credential lookup failed, so "N/A" is
                                    // stored instead.
                                    updateCommand.Parameters.AddWithValue("@Reference", payFlowProResult.PnRef ?? "N/A");
                                    updateCommand.Parameters.AddWithValue("@ID", dr["ID"].ToString());
                                    updateCommand.Parameters.AddWithValue("@SEQN", dr["SEQN"].ToString());
                                    // Status precedence is Paid, then "PFP Error n" if the charge
                                    // wasn't approved, then "iMIS Issue", which overrides both.
                                    // For example, Result 12 gives "PFP Error 12", and 9999 means
                                    // no gateway reply was received.
                                    string status ="Paid";

                                    if(payFlowProResult.Result != 0)
                                        status = "PFP Error " + payFlowProResult.Result.ToString();
                                    // dueResponse.Error can only be true after an approved charge,
                                    // because PayOfDues isn't called otherwise.
                                    if (dueResponse.Error)
                                        status = "iMIS Issue";

                                    updateCommand.Parameters.AddWithValue("@Status", status);

                                    // A failed status update is logged and the loop moves on, so
                                    // that row keeps its previous status.
                                    try
                                    {
                                        updateCommand.ExecuteNonQuery();
                                    }
                                    catch (Exception ex)
                                    {
                                        Log.Error(ex);
                                    }
                                }

                            }

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors from opening the connection or reading the view land here; rows not yet
                // reached are not processed.
                Log.Error(ex);
            }

        }

        [WebMethod(EnableSession = true)]
        public DuesResponse PayOfDues(string id, string billToId, string productCode, string cashAccountCode, double totalAmount, string paymentNumber, DateTime paidThruDate)
        {
            // Error starts false and becomes true on each PayDues error or on any exception; the
            // method returns a response instead of throwing.
            DuesResponse response = new DuesResponse() { Error = false };

            try
            {
                iboAdmin ibo = new iboAdmin();
                // All iMIS objects below act as the "Manager" web login.
                CContactUser user = CContactUser.LoginByWebLogin("Manager");
                var batch = new CBatch(user);

                //Have to create the IMIS batch for the created order else iMIS yells about batches.
                batch.CashAccountCode = cashAccountCode;
                // The description carries today's date in the server's short date format.
                batch.Description = $"Payments {DateTime.Today.Date.ToShortDateString()}";
                batch.CreatedBy = "PayFlowPro";
                CBatch paymentBatch = batch;
                bool matchFound = false;
                // Payments for one day share a batch. An unposted PayFlowPro batch created today
                // is reused, and if several match, the last one enumerated wins. Only when none
                // matches is the new batch saved.
                var batches = CBatch.GetBatches(user, BatchPostingStatus.NotPosted, "PayFlowPro");
                foreach (var b in batches)
                {
                    if (b.DateCreated.Date.Equals(DateTime.Today.Date))
                    {
                        paymentBatch = b;
                        matchFound = true;
                    }

                }
                if (!matchFound)
                    paymentBatch.Save();



                //Create the payment instance to link to orders paid and save out
                var payment = new CPayment(user)
                {
                    Amount = Decimal.Parse(totalAmount.ToString()),
                    CashAccountCode = cashAccountCode,
                    CreditCardNumber = paymentNumber,
                    PaymentType = EnumPaymentType.CreditCard,
                    ReferenceNumber = paymentNumber
                };

                CContact contact = new CContact(user, id);

                CSubscription[] dues = new CSubscription[1];
                // The first subscription whose product code matches is paid. If none matches, the
                // next line throws a NullReferenceException, which the catch turns into an error
                // response.
                CSubscription subscription = contact.Subscriptions.Where(s => s.ProductCode.Equals(productCode)).FirstOrDefault();
                subscription.BilledContactId = billToId;
                subscription.AmountPaid = Decimal.Parse(totalAmount.ToString());
                subscription.PaidThruDate = paidThruDate;
                dues[0] = subscription;
                // PayDues receives a one-element array and takes the payment by ref. Each returned
                // error adds a line to ErrorMessage; appending to the initial null yields just the
                // message.
                var errors = CSubscription.PayDues(new DataServer(user), user, dues, ref payment, paymentBatch);
                foreach (var error in errors)
                {
                    response.ErrorMessage += error.Message + "\n";
                    response.Error = true;
                }


            }
            catch (Exception ex)
            {
                // Any exception replaces messages gathered so far.
                response.ErrorMessage = ex.Message;
                response.Error = true;
                Log.Error(ex);
            }

            return response;
        }
        [WebMethod(EnableSession = true)]
        public PayFlowProResponse CreateReferenceTransaction(string gatewayCode, string transactionId, double amount, string iMisId)
        {
            PayFlowProResponse response = new PayFlowProResponse();
            // 9999 is a nonzero placeholder so the caller treats the charge as not approved unless
            // the gateway actually returns a result.
            response.Result = 9999;
            // These defaults stay in effect when no CCAuthAcct row matches gatewayCode, which
            // leaves an empty host.
            String pfpHost = string.Empty;
            Int32 pfpPort = 443;
            Int32 pfpTimeOut = 30;
            String pfpUser = string.Empty;
            String pfpPassword = string.Empty;
            String pfpPartner = "PayPal";
            String pfpVendor = string.Empty;

            try
            {
                using (SqlConnection conn = new SqlConnection(iboAdmin.ConnectionString))
                {
                    conn.Open();
                    // The placeholder text is replaced below before the command runs.
                    using (SqlCommand credCmd = new SqlCommand("SELECT", conn))
                    {
                        CCrypto crypto = new CCrypto();
                        credCmd.CommandText = "SELECT CCAuthURL AS  url, CCAuthPort AS port, CCAuthUser AS puser, CCAuthPassword AS password, CCAuthVerisignPartner AS partner, CCAuthVerisignVendor AS vendor, CCAuthTimeout AS timeout FROM CCAuthAcct WHERE CCAuthAcctCode = @code";
                        credCmd.Parameters.AddWithValue("@code", gatewayCode);

                        using (SqlDataReader dr = credCmd.ExecuteReader())
                        {
                            // Only the first matching account row is read.
                            if (dr.Read())
                            {
                                pfpHost = dr["url"].ToString();
                                // Port and timeout use Int32.Parse, so a null or non-numeric value
                                // throws and ends in the catch with no charge attempted.
                                pfpPort = Int32.Parse(dr["port"].ToString());
                                pfpTimeOut = Int32.Parse(dr["timeout"].ToString());
                                pfpUser = dr["puser"].ToString();
                                pfpPartner = dr["partner"].ToString();
                                pfpVendor = dr["vendor"].ToString();
                                // The stored password is encrypted and decrypted here before being
                                // handed to the gateway.
                                pfpPassword = crypto.Decrypt(dr["password"].ToString());

                            }
                        }
                    }
                }

                // Set your transaction variables
                PayPal.Payments.DataObjects.UserInfo User = new PayPal.Payments.DataObjects.UserInfo(pfpUser, pfpVendor, pfpPartner, pfpPassword);
                // Host, port and timeout from the account row define the gateway connection.
                PayPal.Payments.DataObjects.PayflowConnectionData Connection = new PayPal.Payments.DataObjects.PayflowConnectionData(pfpHost, pfpPort, pfpTimeOut);
                PayPal.Payments.DataObjects.Invoice Invoice = new PayPal.Payments.DataObjects.Invoice();
                Invoice.Amt = new PayPal.Payments.DataObjects.Currency(new decimal(amount));
                // Comment1 carries the iMIS id on the gateway record only when one is given.
                if (!string.IsNullOrEmpty(iMisId))
                    Invoice.Comment1 = iMisId;//iMis Id
                // Tender "C" (credit card) with no card data: the reference transaction reuses the
                // card from the earlier transaction named by transactionId, and "S" below makes it
                // a sale.
                PayPal.Payments.DataObjects.BaseTender Tender = new PayPal.Payments.DataObjects.BaseTender("C", null);
                // Create a new Sale Transaction

                PayPal.Payments.Transactions.ReferenceTransaction RefTrans = new PayPal.Payments.Transactions.ReferenceTransaction("S", transactionId, User, Connection, Invoice, Tender, PayPal.Payments.Common.Utility.PayflowUtility.RequestId);

                // Submit the Transaction
                PayPal.Payments.DataObjects.Response Resp = RefTrans.SubmitTransaction();

                // Copy the transaction response into the result
                if (Resp != null)
                {
                    // Get the Transaction Response parameters
                    PayPal.Payments.DataObjects.TransactionResponse TrxnResponse = Resp.TransactionResponse;

                    // Fields are copied only when a transaction response exists; otherwise Result
                    // stays 9999.
                    if (TrxnResponse != null)
                    {
                        response.Result = TrxnResponse.Result;
                        response.PnRef = TrxnResponse.Pnref;
                        response.RespMsg = TrxnResponse.RespMsg;
                        response.AuthCode = TrxnResponse.AuthCode;
                        response.AvsAddr = TrxnResponse.AVSAddr;
                        response.AvsZip = TrxnResponse.AVSZip;
                        response.Iavs = TrxnResponse.IAVS;
                    }

                    // Get the Fraud Response parameters
                    PayPal.Payments.DataObjects.FraudResponse FraudResponse = Resp.FraudResponse;

                    if (FraudResponse != null)
                    {
                        response.FraudPreFpsMsg = FraudResponse.PreFpsMsg;
                        response.FraudPostFpsMsg = FraudResponse.PostFpsMsg;
                    }

                    // display the transaction response parameters
                    Console.WriteLine(Environment.NewLine + PayPal.Payments.Common.Utility.PayflowUtility.GetStatus(Resp));
                    // The full gateway status string is logged for each charge.
                    Log.Info(PayPal.Payments.Common.Utility.PayflowUtility.GetStatus(Resp));
                    // Display the response context, including errors
                    PayPal.Payments.Common.Context TransCtx = Resp.TransactionContext;

                    // Context errors are recorded as text in Error without changing Result.
                    if (TransCtx != null && TransCtx.getErrorCount() > 0)
                    {
                        response.Error = TransCtx.ToString();
                    }
                }


            }
            catch (Exception ex)
            {
                response.Error = ex.Message;
                // HResult replaces the gateway code, so the caller's row status shows "PFP Error"
                // followed by the exception's HResult.
                response.Result = ex.HResult;
                Log.Error(ex);
            }
            return response;
        }
    }
}
