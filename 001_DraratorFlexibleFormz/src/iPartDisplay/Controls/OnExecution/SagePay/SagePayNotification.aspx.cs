/*
 * Receives a server-to-server payment notification posted as form fields and copies each field
 * onto the integration kit's DataObject by reflection. It answers with a plain-text body of a
 * Status line and a RedirectURL line. When the notification carries a vendor transaction code,
 * UpdateSagePayOrder writes the reported result into the tblZen_SagePay_ServerPayments row with
 * that code, and RedirectUrl reads the redirect target stored in the same row. Any exception in
 * Page_Load is logged, and unless it is the thread abort raised by Response.End, it is answered
 * with an ERROR status that points at the error page.
 */
using Asi;
using Asi.iBO;
using log4net;
using Opayo.IntegrationKit.Standard;
using Opayo.IntegrationKit.Standard.Messages;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data.SqlClient;
using System.Reflection;
using System.Web;
using System.Web.UI;

namespace Drarator.FlexibleFormz.iPartDisplay.Controls.OnExecution.SagePay
{
  public partial class SagePayNotification : System.Web.UI.Page
  {
    /// <summary>
    /// Status values written in the reply: INVALID when the parsed notification reports an error,
    /// OK otherwise, and ERROR when processing itself throws.
    /// </summary>
    private const string OK = "OK";
    private const string INVALID = "INVALID";
    private const string ERROR = "ERROR";

    /// <summary>
    /// Maps posted field names to DataObject property names where spelling or casing differ. Keys
    /// match case-insensitively, so a field posted as vpstxid resolves to VpsTxId. Unlisted fields
    /// are looked up under their own name, and that reflection lookup is case-sensitive.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> PropertyNameByField = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
      { "3DSecureStatus", "ThreeDSecureStatus" },
      { "VPSTxId", "VpsTxId" },
      { "VPSProtocol", "VpsProtocol" },
      { "TxType", "TransactionType" },
      { "AVSCV2", "AvsCv2" },
      { "CV2Result", "Cv2Result" },
      { "CAVV", "Cavv" },
      { "SuccessURL", "SuccessUrl" },
      { "FailureURL", "FailureUrl" },
      { "CustomerEMail", "CustomerEmail" },
      { "VendorEMail", "VendorEmail" },
      { "SendEMail", "SendEmail" },
      { "eMailMessage", "EmailMessage" },
      { "ApplyAVSCV2", "ApplyAvsCv2" },
      { "Apply3DSecure", "Apply3dSecure" },
      { "ReferrerID", "ReferrerId" },
      { "NotificationURL", "NotificationUrl" },
      { "NextURL", "NextUrl" },
      { "CV2", "Cv2" },
      { "ClientIPAddress", "ClientIpAddress" },
      { "RelatedVPSTxId", "RelatedVpsTxId" },
      { "BasketXML", "BasketXml" },
      { "CustomerXML", "CustomerXml" },
      { "SurchargeXML", "SurchargeXml" },
      { "RedirectURL", "RedirectUrl" },
      { "MD", "Md" },
      { "ACSURL", "AcsUrl" },
      { "PAReq", "PaReq" },
      { "PayPalCallbackURL", "PayPalCallbackUrl" },
      { "PayPalRedirectURL", "PayPalRedirectUrl" },
      { "token", "Token" },
      { "PARes", "PaRes" },
      { "FiRecipientAcctNumber", "FiRecipientAccountNumber" },
      { "FiRecipientDob", "FiRecipientDateOfBirth" },
      { "FiRecipientPostCode", "FiRecipientPostCode" },
      { "FiRecipientSurname", "FiRecipientSurname" }
    };

    protected void Page_Load(object sender, EventArgs e)
    {
      try
      {
        // The object is held through IServerNotificationRequest, so later reads cast it to
        // IBasicResult or IPaymentStatusResult to reach Status, VendorTxCode and VpsTxId.
        IServerNotificationRequest data = new Opayo.IntegrationKit.Standard.DataObject();

        NameValueCollection formFields = HttpContext.Current.Request.Form;

        for (int i = 0; i < formFields.Count; i++)
        {
          string key = formFields.GetKey(i);
          string overrideKey;
          // A null key, which a NameValueCollection can hold, stays null and is skipped below
          // together with empty names.
          string propertyName = key != null && PropertyNameByField.TryGetValue(key, out overrideKey) ? overrideKey : key;

          if (string.IsNullOrEmpty(propertyName))
          {
            continue;
          }

          PropertyInfo property = typeof(DataObject).GetProperty(propertyName);

          // Fields with no matching public property are ignored rather than rejected.
          if (property == null)
          {
            continue;
          }

          if (property.PropertyType.IsEnum)
          {
            if (propertyName.Equals("VpsProtocol"))
            {
              // Protocol values become enum member names by prefixing V_ and stripping dots, so
              // 3.00 becomes V_300. A value with no such member makes Enum.Parse throw, which
              // lands in the catch below.
              var enumValue = Enum.Parse(property.PropertyType, $"V_{formFields.Get(i).Replace(".", "")}");
              property.SetValue(data, enumValue, null);
            }
            else
            {
              // Other enums are parsed from the raw text as a member name or number. This overload
              // is case-sensitive, so a value that differs only in case throws.
              var enumValue = Enum.Parse(property.PropertyType, formFields.Get(i));
              property.SetValue(data, enumValue, null);
            }
          }
          else
          {
            // Non-enum values go through Convert.ChangeType after Nullable<T> is unwrapped, so a
            // decimal? property receives a decimal. A value that cannot be converted throws.
            property.SetValue(data, Convert.ChangeType(formFields.Get(i), Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType), null);
          }

        }

        // Only ResponseStatus.Error maps to INVALID, and every other status value is reported as
        // OK.
        string messageToPrint = $"Status={(((IBasicResult)data).Status == ResponseStatus.Error ? INVALID : OK)}\n";

        // Without a vendor transaction code there is no row to update or read, so the reply
        // carries an empty RedirectURL.
        if (!string.IsNullOrWhiteSpace(((IPaymentStatusResult)data).VendorTxCode))
        {
          // The update runs before the redirect target is read, and its returned error text, empty
          // on success, feeds the Error parameter.
          string error = UpdateSagePayOrder(data);
          // On an Error status the redirect goes to the fixed error page under the site root,
          // otherwise to the URL stored for this VendorTxCode. Error text is cut to 200
          // characters, suffixed with "..." and URL-encoded, so a 350-character message keeps its
          // first 200 characters.
          messageToPrint += string.Format("RedirectURL={0}?Status={1}&VendorTxCode={2}&VpsTxId={3}&Error={4}",
                                          ((IBasicResult)data).Status == ResponseStatus.Error ? BaseUrl + "BELTALIA/ZenPay/SagePay_Traditional/Error_Page.aspx" : RedirectUrl(((IPaymentStatusResult)data).VendorTxCode),
                                          ((IBasicResult)data).Status,
                                          (data == null ? null : ((IPaymentStatusResult)data).VendorTxCode) ?? string.Empty,
                                          (data == null ? null : ((IPaymentStatusResult)data).VpsTxId) ?? string.Empty,
                                          error.Length > 0 ? HttpUtility.UrlEncode($"{error.Substring(0, error.Length > 200 ? 200 : error.Length)}...") : string.Empty);

        }
        else
          messageToPrint += string.Format("RedirectURL={0}", string.Empty);

        // Clearing content and headers first makes the plain-text reply the entire response.
        Response.Clear();

        Response.ClearHeaders();

        Response.AddHeader("Content-Type", "text/plain");

        Response.Write(messageToPrint);

        // Response.End raises ThreadAbortException, which is why the catch block filters that type
        // out instead of writing a second reply.
        Response.End();

      }
      catch (Exception ex)
      {
        ILog logger = AsiLogger.GetLogger("Beltalia.WebToolz.SagePay");

        logger.Error("WebToolz SagePay Server Integration: " + ex.Message);

        if (!(ex is System.Threading.ThreadAbortException))
        {
          // Discards any partial output so the ERROR reply stands alone.
          Response.Clear();
          Response.ContentType = "text/plain";
          Response.Write($"Status={ERROR}\nRedirectURL={BaseUrl}BELTALIA/ZenPay/SagePay_Traditional/Error_Page.aspx");
        }
      }
    }

    /// <summary>
    /// Returns the RedirectUrl column of the first row matching the code. A NULL column yields an
    /// empty string, and when no row matches, the call throws and Page_Load answers with ERROR.
    /// </summary>
    private string RedirectUrl(string vendorTxCode)
    {
      using (SqlConnection conn = new SqlConnection(iboAdmin.ConnectionString))
      {
        conn.Open();

        using (SqlCommand getRedirectUrlCommand = new SqlCommand
        {
          CommandText = "SELECT RedirectUrl FROM [tblZen_SagePay_ServerPayments] WHERE VendorTxCode = @VendorTxCode",
          Connection = conn
        })
        {
          // A null code is sent as an empty string, so it matches only rows stored with an empty
          // code.
          getRedirectUrlCommand.Parameters.AddWithValue("@VendorTxCode", vendorTxCode ?? string.Empty);

          return getRedirectUrlCommand.ExecuteScalar().ToString();
        }
      }
    }

    private string BaseUrl
    {
      get
      {
        // Scheme, host and port followed by the application's virtual root ending in a slash, so
        // relative page paths can be appended directly.
        return HttpContext.Current.Request.Url.GetLeftPart(UriPartial.Authority) + ResolveUrl("~/");

      }
    }

    /// <summary>
    /// Writes the notification's results into the payment row for its VendorTxCode. Returns an
    /// empty string on success or the exception message on failure, and a code that matches no row
    /// updates nothing yet still returns empty.
    /// </summary>
    private string UpdateSagePayOrder(IServerNotificationRequest serverNotificationRequest)
    {
      string executedQuery = "";

      try
      {
        using (SqlConnection conn = new SqlConnection(iboAdmin.ConnectionString))
        {
          conn.Open();
          using (SqlCommand command = new SqlCommand
          {
            CommandText = @"UPDATE [dbo].[tblZen_SagePay_ServerPayments]
                                       SET [AddressResult] = @AddressResult
                                          ,[AddressStatus] = @AddressStatus
                                          ,[AvsCv2] = @AvsCv2
                                          ,[BankAuthCode] = @BankAuthCode
                                          ,[CapturedAmount] = @CapturedAmount
                                          ,[CardType] = @CardType
                                          ,[Cavv] = @Cavv
                                          ,[Cv2Result] = @Cv2Result
                                          ,[ExpiryDate] = @ExpiryDate
                                          ,[FraudResponse] = @FraudResponse
                                          ,[GiftAid] = @GiftAid
                                          ,[Last4Digits] = @Last4Digits
                                          ,[LastUpdated] = @LastUpdated
                                          ,[PayerStatus] = @PayerStatus
                                          ,[PostCodeResult] = @PostCodeResult
                                          ,[RelatedVendorTxCode] = @RelatedVendorTxCode
                                          ,[Status] = @Status
                                          ,[StatusMessage] = @StatusMessage
                                          ,[ThreeDSecureStatus] = @ThreeDSecureStatus
                                          ,[TokenId] = @TokenId
                                          ,[TxAuthNo] = @TxAuthNo
                                     WHERE VendorTxCode = @VendorTxCode",
            Connection = conn
          })
          {
            // AddWithValue with a null value leaves the parameter unsent and the command fails, so
            // null strings are coalesced to empty strings before being bound.
            command.Parameters.AddWithValue("@VendorTxCode", serverNotificationRequest == null ? null : serverNotificationRequest.VendorTxCode ?? string.Empty);
            command.Parameters.AddWithValue("@AddressResult", serverNotificationRequest == null ? Opayo.IntegrationKit.Standard.CheckResult.NotProvided : serverNotificationRequest.AddressResult);
            command.Parameters.AddWithValue("@AddressStatus", serverNotificationRequest == null ? null : serverNotificationRequest.AddressStatus ?? string.Empty);
            command.Parameters.AddWithValue("@AvsCv2", serverNotificationRequest == null ? null : serverNotificationRequest.AvsCv2 ?? string.Empty);
            command.Parameters.AddWithValue("@BankAuthCode", serverNotificationRequest.BankAuthCode ?? string.Empty);
            // CapturedAmount is written as 0 and RelatedVendorTxCode as an empty string, whatever
            // the notification contains.
            command.Parameters.AddWithValue("@CapturedAmount", 0);
            command.Parameters.AddWithValue("@CardType", serverNotificationRequest == null ? Opayo.IntegrationKit.Standard.CardType.Unknown : serverNotificationRequest.CardType);
            command.Parameters.AddWithValue("@Cavv", serverNotificationRequest == null ? null : serverNotificationRequest.Cavv ?? string.Empty);
            command.Parameters.AddWithValue("@Cv2Result", serverNotificationRequest == null ? Opayo.IntegrationKit.Standard.CheckResult.NotProvided : serverNotificationRequest.Cv2Result);
            // A missing expiry date is stored as 0000 rather than empty.
            command.Parameters.AddWithValue("@ExpiryDate", serverNotificationRequest == null ? null : serverNotificationRequest.ExpiryDate ?? "0000");
            command.Parameters.AddWithValue("@FraudResponse", serverNotificationRequest == null ? Opayo.IntegrationKit.Standard.FraudResponse.None : serverNotificationRequest.FraudResponse);
            command.Parameters.AddWithValue("@GiftAid", serverNotificationRequest == null ? 0 : serverNotificationRequest.GiftAid);
            command.Parameters.AddWithValue("@Last4Digits", serverNotificationRequest == null ? null : serverNotificationRequest.Last4Digits ?? string.Empty);
            // LastUpdated is stamped in UTC, not server local time.
            command.Parameters.AddWithValue("@LastUpdated", DateTime.UtcNow);
            command.Parameters.AddWithValue("@PayerStatus", serverNotificationRequest == null ? null : serverNotificationRequest.PayerStatus ?? string.Empty);
            command.Parameters.AddWithValue("@PostCodeResult", serverNotificationRequest == null ? Opayo.IntegrationKit.Standard.CheckResult.NotProvided : serverNotificationRequest.PostCodeResult);
            command.Parameters.AddWithValue("@Status", serverNotificationRequest == null ? ResponseStatus.Error : serverNotificationRequest.Status);
            // The StatusMessage column takes the notification's StatusDetail text.
            command.Parameters.AddWithValue("@StatusMessage", serverNotificationRequest == null ? null : serverNotificationRequest.StatusDetail ?? string.Empty);
            command.Parameters.AddWithValue("@ThreeDSecureStatus", serverNotificationRequest == null ? Opayo.IntegrationKit.Standard.ThreeDSecureStatus.Disabled : serverNotificationRequest.ThreeDSecureStatus);
            command.Parameters.AddWithValue("@TokenId", serverNotificationRequest == null ? null : serverNotificationRequest.Token ?? string.Empty);
            command.Parameters.AddWithValue("@RelatedVendorTxCode", string.Empty);
            command.Parameters.AddWithValue("@TxAuthNo", serverNotificationRequest == null ? 0 : serverNotificationRequest.TxAuthNo);

            // Builds a readable copy of the command for the error log by replacing each parameter
            // name with its value, with the TokenId value shown as ***.
            executedQuery = command.CommandText;
            foreach (SqlParameter param in command.Parameters)
            {
              executedQuery = executedQuery.Replace(param.ParameterName, param.ParameterName == "@TokenId" ? "***" : param.Value.ToString());
            }

            command.ExecuteNonQuery();
          }
        }
      }
      catch (Exception ex)
      {
        // Uses the same logger name as Page_Load's catch, with the reconstructed query appended.
        ILog logger = AsiLogger.GetLogger("Beltalia.WebToolz.SagePay");
        
        logger.Error("WebToolz SagePay Server Integration: " + ex.Message + " Query: " + executedQuery);

        // The message goes back to Page_Load for the redirect's Error parameter. It is not
        // rethrown, so the notification still gets a normal Status reply.
        return ex.Message;
      }

      return string.Empty;
    }
  }
}
