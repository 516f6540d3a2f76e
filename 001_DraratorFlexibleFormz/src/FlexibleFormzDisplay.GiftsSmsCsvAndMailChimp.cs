/*
 * Runs several XML-configured actions for the display part. All of them report problems by
 * appending to the shared _errorOutputs list instead of throwing. Except for the CSV export, each
 * XML method returns silently on null or empty input, parses the string with XDocument, and checks
 * that the required tags exist before acting. Gifts are saved through iBO batch, payment and gift
 * objects. Head content becomes a literal header control. SMS messages are checked in full, then
 * sent and logged per recipient. An IQA query result is streamed as a CSV attachment that ends the
 * request. Batch operations are posted as JSON to a /batches endpoint and the returned status is
 * stored. All database work opens its own connection from iboAdmin.ConnectionString.
 */
using Asi.iBO;
using Asi.iBO.ContactManagement;
using Asi.iBO.Financials;
using Asi.iBO.SystemConfig;
using Asi.Soa.ClientServices;
using Asi.Soa.Core.DataContracts;
using Asi.Soa.Membership.DataContracts;
using Asi.Web;
using Asi.Web.UI.WebControls;
using IntelliSoftware;
using System;
using System.Collections.Specialized;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Web;
using System.Xml.Linq;
using Drarator.FlexibleFormz.Integrations.MailChimp.JsonClasses;
using Drarator.Library;
using Newtonsoft.Json;

namespace Drarator.FlexibleFormz
{
    public partial class FlexibleFormzDisplay : iPartDisplayBase
    {
        /// <summary>
        /// Creates one gift for each Gift element in the document. Each gift is validated, attached
        /// to an unposted batch created today with the same creator and description (an existing
        /// one is reused, otherwise a new one is saved), paired with a payment, and saved. A gift
        /// that fails validation or saving adds an entry to _errorOutputs and does not stop later
        /// gifts.
        /// </summary>
        private void IboCreateGiftTransaction(string iboCreateGiftTransactionXmlString)
        {
            // An empty setting means nothing is configured, so no error is recorded.
            if (string.IsNullOrEmpty(iboCreateGiftTransactionXmlString))
            {
                return;
            }

            XDocument iboCreateGiftTransactionSettings = new XDocument();

            try
            {
                // A parse failure is reported with a prefix and stops the method before any gift
                // is touched.
                iboCreateGiftTransactionSettings = XDocument.Parse(iboCreateGiftTransactionXmlString);
            }
            catch (Exception e)
            {
                _errorOutputs.Add(string.Concat("Create Batch XML: ", e.Message));
                return;
            }

            // This only requires each tag to appear somewhere in the document, not under every
            // Gift. Presence per gift is checked again inside the loop.
            if (!iboCreateGiftTransactionSettings.Descendants("CashAccountCode").Any() ||
                !iboCreateGiftTransactionSettings.Descendants("BatchDescription").Any() ||
                !iboCreateGiftTransactionSettings.Descendants("BatchCreatedBy").Any() ||
                !iboCreateGiftTransactionSettings.Descendants("Amount").Any() ||
                !iboCreateGiftTransactionSettings.Descendants("DistributionCode").Any())
            {
                _errorOutputs.Add("Create Batch XML not valid.");
            }
            else
            {
                CReferenceData referenceData = Library.Extensions.CreateInstance<CReferenceData>(iboAdmin.ConnectionString);

                // This user is passed to every batch, payment and gift constructor and to
                // GetBatches below, so all records are created in its context.
                CContactUser user = CContactUser.LoginByWebLogin("Manager");

                // Descendants finds Gift elements at any depth and yields them in document order.
                foreach (XElement giftElement in iboCreateGiftTransactionSettings.Descendants("Gift"))
                {
                    //Check if all mandatory valid fields data is available
                    if (string.IsNullOrEmpty(giftElement.Element("CashAccountCode")?.Value) ||
                        string.IsNullOrEmpty(giftElement.Element("Amount")?.Value) ||
                        string.IsNullOrEmpty(giftElement.Element("DonorContactId")?.Value) ||
                        string.IsNullOrEmpty(giftElement.Element("DonationReceivedOn")?.Value) ||
                        string.IsNullOrEmpty(giftElement.Element("DistributionCode")?.Value))
                    {
                        // The entry shows whichever identifying values are present (missing ones
                        // appear empty), then the gift is skipped.
                        _errorOutputs.Add(string.Concat("Payment Ref: ", giftElement.Element("PaymentReference")?.Value,
                            ", CashAccountCode: ", giftElement.Element("CashAccountCode")?.Value, ", ", "Amount: ",
                            giftElement.Element("Amount")?.Value, ", iMIS ID: ", giftElement.Element("DonorContactId")?.Value,
                            ", DistributionCode: ", giftElement.Element("DistributionCode")?.Value, ", "));
                        continue;
                    }

                    string cashAccountCode = giftElement.Element("CashAccountCode").Value;
                    //Batch description and creator may be given once for the whole document
                    string batchDescription = (giftElement.Element("BatchDescription") ?? iboCreateGiftTransactionSettings.Descendants("BatchDescription").First()).Value;
                    // The fallback takes the first matching element anywhere in the document,
                    // which may belong to another Gift. For example, if the first Gift has
                    // BatchDescription "A" and the second has none, the second also gets "A".
                    string batchCreatedBy = (giftElement.Element("BatchCreatedBy") ?? iboCreateGiftTransactionSettings.Descendants("BatchCreatedBy").First()).Value;

                    // This new batch is only a candidate. It is replaced by a matching existing
                    // batch or saved below.
                    CBatch batch = new CBatch(user)
                    {
                        CashAccountCode = cashAccountCode,
                        Description = batchDescription,
                        CreatedBy = batchCreatedBy
                    };

                    bool batchExists = false;
                    // A batch matches when it was created on today's server-local date and its
                    // description is equal by case-sensitive Equals. The loop does not break, so
                    // if several match, the last one enumerated is used.
                    foreach (CBatch existingBatch in CBatch.GetBatches(user, BatchPostingStatus.Unposted, batchCreatedBy))
                    {
                        if (existingBatch.DateCreated.Date.Equals(DateTime.Today.Date) &&
                            existingBatch.Description.Equals(batchDescription))
                        {
                            batch = existingBatch;
                            batchExists = true;
                        }
                    }

                    // Saving only when nothing matched means repeated submissions on the same day
                    // add their gifts to one open batch.
                    if (!batchExists)
                    {
                        batch.Save();
                    }

                    // AllowDecimalPoint with the invariant culture accepts "25.50" as 25.50m. A
                    // sign, a thousands separator or surrounding spaces throw FormatException,
                    // which is not caught here and ends the whole method, including the remaining
                    // gifts.
                    decimal amount = decimal.Parse(giftElement.Element("Amount").Value, NumberStyles.AllowDecimalPoint,
                        CultureInfo.InvariantCulture);


                    string paymentType = giftElement.Element("PaymentType")?.Value;


                    CPayment payment = new CPayment(user) { Amount = amount, CashAccountCode = cashAccountCode };
                    // A missing PaymentType or "CASH" (case-insensitive) gives a cash payment.
                    // "CreditCard" and "PayPal" give a card payment with the fixed card details
                    // set in code, processed with no billing address and then validated. Any other
                    // value leaves PaymentType at the CPayment default.
                    if (paymentType == null || paymentType.Equals("CASH", StringComparison.CurrentCultureIgnoreCase))
                    {
                        payment.PaymentType = EnumPaymentType.Cash;
                    }
                    else if (paymentType.Equals("CreditCard", StringComparison.CurrentCultureIgnoreCase) ||
                             paymentType.Equals("PayPal", StringComparison.CurrentCultureIgnoreCase))
                    {
                        payment.PaymentType = EnumPaymentType.CreditDebitCard;
                        payment.CreditCardNumber = "4444333322221111";
                        payment.CreditDebitCardHoldersName = "Dummy";
                        payment.CreditCardExpiration = "1299";
                        payment.ProcessPayment((CAddressBasic) null);
                        payment.Validate();
                    }


                    // ReceivedOn uses DateTime.Parse with the current culture, so the same text
                    // can mean different days under different server cultures. Unparsable text
                    // throws out of the method.
                    CGift gift = new CGift(user)
                    {
                        Amount = amount,
                        Payment = payment,
                        Batch = batch,
                        DonorContactId = giftElement.Element("DonorContactId").Value,
                        ReceivedOn = DateTime.Parse(giftElement.Element("DonationReceivedOn").Value),
                        DistributionCode = giftElement.Element("DistributionCode").Value,
                        
                    };

                    // PaymentReference is stored in the note and also keys the error entries for
                    // this gift.
                    gift.Note = giftElement.Element("PaymentReference")?.Value;

                    //Check memorial contact and query or create contact.
                    string memorialContactId = giftElement.Element("MemorialContactId")?.Value;

                    // When both memorial names are given they override MemorialContactId. An exact
                    // first-and-last-name match on Party is looked up, and a new person is added
                    // if there is none.
                    if (giftElement.Descendants("MemorialContactFirstName").Any() &&
                        giftElement.Descendants("MemorialContactLastName").Any())
                    {
                        string firstName = giftElement.Element("MemorialContactFirstName").Value;
                        string lastName = giftElement.Element("MemorialContactLastName").Value;

                        //create query data object, this object will query the Party entity.
                        // The query looks for the first name and last name

                        FindResultsData findResults = entityManager.Find(new QueryData("Party") { Criteria = new CriteriaDataCollection { CriteriaData.Equal("LastName", lastName), CriteriaData.Equal("FirstName", firstName) }, SortFields = new SortFieldDataCollection { new SortFieldData() { PropertyName = "Id", SortOrder = SortOrderData.Ascending } } });
                        // Results are sorted by Id ascending, so when several people share the
                        // name, the one with the lowest Id is used.
                        if (findResults.Result.Count > 0)
                        {
                            //There are match record find, the first matched contact's id will be used as memorial contact id.
                            memorialContactId = (findResults.Result[0] as PersonData).Id;
                        }
                        else
                        {
                            //There is no memorial contact match, a new contact is created for the new memorial contact
                            PersonData person = new PersonData { PersonName = { FirstName = firstName, LastName = lastName } };
                            var addPersonResult = entityManager.Add(person);
                            // If adding the person fails, memorialContactId keeps the
                            // MemorialContactId element's value (or null) and no error is
                            // recorded.
                            if (addPersonResult.IsValid)
                            {
                                memorialContactId = addPersonResult.Entity.Id;
                            }
                        }
                    }

                    if (giftElement.Descendants("MemorialContactName").Any())
                    {
                        // The free-text memorial message is set independently of whether a
                        // memorial contact was resolved.
                        gift.MemorialNameMessage = giftElement.Element("MemorialContactName").Value;
                    }

                    // Only a non-empty id is assigned, so otherwise the gift keeps its default
                    // memorial contact.
                    if (!string.IsNullOrEmpty(memorialContactId))
                    {
                        gift.MemorialContactId = memorialContactId;
                    }

                    if (giftElement.Descendants("SoftCreditContactId").Any())
                    {
                        gift.SoftCreditContactId = giftElement.Element("SoftCreditContactId").Value;
                    }

                    // Save reports problems through ErrorsCount and Errors rather than by
                    // throwing, and they are checked next.
                    gift.Save();

                    // The entry has the form "PaymentReference||first message. second message".
                    if (gift.ErrorsCount > 0)
                        _errorOutputs.Add(string.Concat(giftElement.Element("PaymentReference")?.Value, "||",
                            string.Join(
                                ". ", gift.Errors.Select(e => e.Message))));
                }
            }
        }

        /// <summary>
        /// Injects the first TagsAndContent text into the page header as a LiteralControl, so it is
        /// written unencoded. It goes at the index given by Position, or at the end when Position
        /// is absent. For example, Position 0 places it before every existing header control. A
        /// non-numeric Position throws from int.Parse, and an index beyond the control count throws
        /// from AddAt. Neither is caught here.
        /// </summary>
        private void AddContentToHead(string headXmlString)
        {
            if (string.IsNullOrEmpty(headXmlString))
            {
                return;
            }

            // The parse error text uses the same prefix as the "not valid" message below. Both are
            // what appear in _errorOutputs for this setting.
            XDocument headSettings = new XDocument();

            try
            {
                headSettings = XDocument.Parse(headXmlString);
            }
            catch (Exception e)
            {
                _errorOutputs.Add(string.Concat("Add new address XML: ", e.Message));
                return;
            }

            if (!headSettings.Descendants("TagsAndContent").Any())
            {
                _errorOutputs.Add("Add new address XML not valid.");
            }
            else
            {
                if (headSettings.Descendants("Position").Any())
                    this.Page.Header.Controls.AddAt(
                        int.Parse(headSettings.Descendants("Position").FirstOrDefault().Value),
                        new System.Web.UI.LiteralControl
                        {
                            Text = headSettings.Descendants("TagsAndContent").FirstOrDefault().Value
                        });
                else
                    this.Page.Header.Controls.Add(new System.Web.UI.LiteralControl
                    { Text = headSettings.Descendants("TagsAndContent").FirstOrDefault().Value });
            }
        }

        /// <summary>
        /// Works in two passes over the Sms elements. The first records every structural problem
        /// and, if any exist, sends nothing at all. The second sends each message after credentials
        /// are read once. Each send result is logged through IntelliSoftwareSmsLog.
        /// </summary>
        public void IntelliSoftwareSms(string smsString)
        {
            //validation & load XML
            if (string.IsNullOrEmpty(smsString))
            {
                return;
            }

            XDocument intellisoftwareSmsSettings = new XDocument();

            try
            {
                intellisoftwareSmsSettings = XDocument.Parse(smsString);
            }
            catch (Exception e)
            {
                _errorOutputs.Add(
                    string.Format("Intellisoftware SMS XML invalid: {0}<br>{1}", e.Message, e.InnerException?.Message));
                return;
            }

            //XML node Check
            int xmlNodeCount = 0;
            bool errorExist = false;

            foreach (XElement smsElement in intellisoftwareSmsSettings.Descendants("Sms"))
            {
                // To must exist and be non-empty. From and Text are only required to exist, so
                // empty values pass this check.
                if (smsElement.Element("To") == null)
                {
                    _errorOutputs.Add(string.Format("Intellisoftware SMS XML Node {0}: To Element missing.",
                        xmlNodeCount));
                    errorExist = true;
                }
                else if (string.IsNullOrEmpty(smsElement.Element("To").Value))
                {
                    _errorOutputs.Add(string.Format(
                        "Intellisoftware SMS XML Node {0}: To Element in place but mobile number is missing.",
                        xmlNodeCount));
                    errorExist = true;
                }

                if (smsElement.Element("From") == null)
                {
                    _errorOutputs.Add(string.Format("Intellisoftware SMS XML Node {0}: From Element missing.",
                        xmlNodeCount));
                    errorExist = true;
                }

                if (smsElement.Element("Text") == null)
                {
                    _errorOutputs.Add(string.Format("Intellisoftware SMS XML Node {0}: Text Element missing.",
                        xmlNodeCount));
                    errorExist = true;
                }

                xmlNodeCount++;
            }

            //Throw the error if error exist in the XML structure
            if (errorExist)
                return;

            //Platform username, password
            string platformSmsUserName;
            string platformSmsPassword;
            // The username comes from ShortValue and the password from LongValue, decrypted with
            // CCrypto. A missing row makes ExecuteScalar return null, and the ToString call then
            // throws. That is caught below, reported, and stops the method before any send.
            using (SqlConnection smsPlatformCredentialAccess = new SqlConnection(iboAdmin.ConnectionString))
            {
                try
                {
                    smsPlatformCredentialAccess.Open();

                    platformSmsUserName = new SqlCommand(
                            "SELECT ShortValue FROM System_Params WHERE ParameterName LIKE 'Beltalia.WebToolz.IntelliSms.Settings.Username'",
                            smsPlatformCredentialAccess).ExecuteScalar().ToString();

                    platformSmsPassword =
                        new CCrypto().Decrypt(new SqlCommand(
                                "SELECT LongValue FROM System_Params WHERE ParameterName LIKE 'Beltalia.WebToolz.IntelliSms.Settings.Password'",
                                smsPlatformCredentialAccess).ExecuteScalar()
                            .ToString());
                }
                catch (Exception e)
                {
                    _errorOutputs.Add(string.Format(
                        "Intellisoftware SMS Username/Password: {0}<br>{1}", e.Message, e.InnerException));
                    return;
                }
            }

            //Message processing
            foreach (XElement smsElement in intellisoftwareSmsSettings.Descendants("Sms"))
            {
                // To is split on commas and empty pieces are dropped: "a,,b," gives "a" and "b".
                // Pieces are not trimmed, so "a, b" gives "a" and " b".
                StringCollection recipients = new StringCollection();

                foreach (string recipient in smsElement.Element("To").Value.Split(','))
                {
                    if (!string.IsNullOrEmpty(recipient))
                        recipients.Add(recipient);
                }

                try
                {
                    // A new client is built for each Sms element, all with the same credentials.
                    IntelliSMS intelliSms = new IntelliSMS { Username = platformSmsUserName, Password = platformSmsPassword };
                    string smsMessage = smsElement.Element("Text").Value;
                    string smsFrom = smsElement.Element("From").Value;
                    SendStatusCollection recipientSendStatus = intelliSms.SendMsgToMultipleRecipients (recipients, smsMessage, smsFrom);

                    // One log row is written per recipient status, stamped with the server's local
                    // time.
                    foreach (SendStatus recipientStatus in recipientSendStatus)
                    {
                        IntelliSoftwareSmsLog(recipientStatus.MessageId, recipientStatus.To, smsFrom, smsMessage,
                            DateTime.Now, recipientStatus.ResultCode.ToString());
                    }
                }
                catch (IntelliSMSException smsException)
                {
                    // An IntelliSMSException writes one log row for the whole element, with the
                    // raw To string, no sent time, Exception set to true and the exception time.
                    // Other exception types are not caught here and stop the remaining messages.
                    _errorOutputs.Add(string.Format("Intellisoftware Send Exception: {0}<br>{1}",
                        smsException.ResultCode, smsException.InnerException?.Message));

                    IntelliSoftwareSmsLog(string.Empty, smsElement.Element("To").Value, smsElement.Element("From").Value,
                        smsElement.Element("Text").Value, null,
                        smsException.ResultCode.ToString(), true, smsException.InnerException?.Message, DateTime.Now);
                }
            }
        }

        /// <summary>
        /// Writes one SMS log row. Each call opens its own connection, makes sure the log table
        /// exists, then inserts. The optional values default to null and are stored as NULL.
        /// </summary>
        private void IntelliSoftwareSmsLog(string messageId, string to, string from, string message, DateTime? messageSentOn, string resultCode, bool? exception = null,
            string exceptionMessage = null, DateTime? exceptionOn = null)
        {
            using (SqlConnection smsLogAccess = new SqlConnection(iboAdmin.ConnectionString))
            {
                smsLogAccess.Open();

                using (SqlCommand command = new SqlCommand
                {
                    Connection = smsLogAccess,
                    CommandType = CommandType.Text
                })
                {
                    //Check table existence and create if not existing
                    command.CommandText = @"
                            IF (NOT EXISTS (SELECT 1 
                                                FROM INFORMATION_SCHEMA.TABLES 
                                                WHERE TABLE_SCHEMA = 'dbo' 
                                                AND  TABLE_NAME = 'tblZen_WT_IntelliSms_Log'))
                            BEGIN
                                CREATE TABLE [dbo].[tblZen_WT_IntelliSms_Log](
	                                [ID] [int] IDENTITY(1,1) NOT NULL,
	                                [MessageId] [varchar](max) NULL,
	                                [To] [varchar](max) NOT NULL,
	                                [From] [varchar](max) NOT NULL,
	                                [Text] [varchar](max) NOT NULL,
	                                [MessageSentOn] [datetime] NULL,
                                    [ResultCode] [varchar](max) NOT NULL,
                                    [Exception] [bit] NULL,
	                                [ExceptionMessage] [varchar](max) NULL,
	                                [ExceptionOn] [datetime] NULL
                                    CONSTRAINT [PK_tblZen_WT_IntelliSms_Log] PRIMARY KEY CLUSTERED 
                                (
	                                [ID] ASC
                                )WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]
                                ) ON [PRIMARY] TEXTIMAGE_ON [PRIMARY]
                            END
                        ";
                    // The existence check runs before every insert, so the first log written to a
                    // database without the table creates it.
                    command.ExecuteNonQuery();

                    //Insert Log
                    command.CommandText = @"
                        INSERT INTO [dbo].[tblZen_WT_IntelliSms_Log]
                                ([MessageId]
                                ,[To]
                                ,[From]
                                ,[Text]
                                ,[MessageSentOn]
                                ,[ResultCode]
                                ,[Exception]
                                ,[ExceptionMessage]
                                ,[ExceptionOn])
                            VALUES
                                (@MessageId
                                ,@To
                                ,@From
                                ,@Text
                                ,@MessageSentOn
                                ,@ResultCode
                                ,@Exception
                                ,@ExceptionMessage
                                ,@ExceptionOn)
                    ";
                    // Null values are converted to DBNull.Value because ADO.NET treats a parameter
                    // whose Value is null as not supplied.
                    command.Parameters.AddWithValue("@MessageId", (object)messageId ?? DBNull.Value);
                    command.Parameters.AddWithValue("@To", to);
                    command.Parameters.AddWithValue("@From", from);
                    command.Parameters.AddWithValue("@Text", message);
                    command.Parameters.AddWithValue("@MessageSentOn", (object)messageSentOn ?? DBNull.Value);
                    command.Parameters.AddWithValue("@ResultCode", resultCode);
                    command.Parameters.AddWithValue("@Exception", (object)exception ?? DBNull.Value);
                    command.Parameters.AddWithValue("@ExceptionMessage", (object)exceptionMessage ?? DBNull.Value);
                    command.Parameters.AddWithValue("@ExceptionOn", (object)exceptionOn ?? DBNull.Value);
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Streams an IQA query result as a downloadable CSV and ends the request. There is no
        /// empty-input guard, so a null or malformed setting is reported through the parse catch.
        /// </summary>
        public void IqaQueryToCsv(string csvSettings)
        {
            XDocument csvSettingsDefinition = new XDocument();

            try
            {
                csvSettingsDefinition = XDocument.Parse(csvSettings);
            }
            catch (Exception e)
            {
                _errorOutputs.Add(string.Format("CSV Settings XML: {0}<br>{1}", e.Message, e.InnerException));
                return;
            }

            if (!csvSettingsDefinition.Descendants("IqaQuery").Any())
            {
                _errorOutputs.Add("CSV Settings XML: Definition is not correct. Important tags are missing.");
            }
            else
            {
                string queryName = csvSettingsDefinition.Descendants("IqaQuery").FirstOrDefault().Value;
                DataTable csvQueryData = DataTableFromIqaQuery(queryName, "");
                // Delimiter defaults to a comma. Headers are included when IncludeHeader is
                // missing or exactly "true"; "True" or "yes" turn them off.
                string csvDelimiter = csvSettingsDefinition.Descendants("Delimiter").FirstOrDefault()?.Value ?? ",";
                bool includeHeaders = (csvSettingsDefinition.Descendants("IncludeHeader").FirstOrDefault()?.Value ?? "true") ==
                                      "true";
                // ISO-8859-1 encoding replaces characters it cannot represent with "?".
                byte[] bytes =
                    Encoding.GetEncoding("iso-8859-1").GetBytes( csvQueryData.ToCsv(csvDelimiter, includeHeaders));

                // Buffering and Clear discard any page output already produced. Flush sends the
                // file, SuppressContent stops the rest of the page from being written, and
                // CompleteRequest skips the remaining pipeline events.
                HttpContext.Current.Response.Buffer = true;
                HttpContext.Current.Response.Clear();
                // A given FileName is used as is, with no extension added. Without one, the name
                // is a hyphenated GUID followed by ".csv".
                HttpContext.Current.Response.AddHeader("content-disposition", "attachment; filename=\"" + (csvSettingsDefinition.Descendants("FileName").FirstOrDefault()?.Value ?? Guid.NewGuid().ToString("D") + ".csv") + "\"");
                HttpContext.Current.Response.ContentType = "text/csv";
                HttpContext.Current.Response.BinaryWrite(bytes);
                HttpContext.Current.Response.Flush();
                HttpContext.Current.Response.SuppressContent = true;
                HttpContext.Current.ApplicationInstance.CompleteRequest();
            }
        }

        /// <summary>
        /// Builds a batch request from the Operation elements, posts it with Basic authentication
        /// to the configured URL plus "/batches", and on a 200 response stores the returned batch
        /// status in tblZen_MailChimp_Batch.
        /// </summary>
        private void MailChimpBatchProcessing(string mailChimpXmlString)
        {
            if (string.IsNullOrEmpty(mailChimpXmlString))
            {
                return;
            }

            XDocument mailChimpBatchProcessingData = new XDocument();

            try
            {
                mailChimpBatchProcessingData = XDocument.Parse(mailChimpXmlString);
            }
            catch (Exception e)
            {
                _errorOutputs.Add("MailChimp Batch Processing XML: " + e.Message);
                return;
            }

            // As with gifts, each tag only has to occur somewhere in the document. An Operation
            // lacking one of them makes First() throw inside the loop, and that exception is not
            // caught.
            if (!mailChimpBatchProcessingData.Descendants("Method").Any() ||
                !mailChimpBatchProcessingData.Descendants("Path").Any() ||
                !mailChimpBatchProcessingData.Descendants("OperationId").Any() ||
                !mailChimpBatchProcessingData.Descendants("Body").Any())
            {
                _errorOutputs.Add("MailChimp Batch Processing XML not valid.");
            }
            else
            {
                // The URL and password come from LongValue and the username from ShortValue. The
                // password stays encrypted until the authorization header is built.
                string mailChimpApiUrl = string.Empty;
                string mailChimpApiUsername = string.Empty;
                string mailChimpApiPassword = string.Empty;

                using (SqlConnection connection = new SqlConnection(iboAdmin.ConnectionString))
                {
                    try
                    {
                        connection.Open();


                        mailChimpApiUrl = new SqlCommand(
                                "SELECT LongValue FROM System_Params WHERE ParameterName LIKE 'Beltalia.WebToolz.MailChimp.Settings.Url'",
                                connection)
                            .ExecuteScalar().ToString();

                        mailChimpApiUsername = new SqlCommand(
                                "SELECT ShortValue FROM System_Params WHERE ParameterName LIKE 'Beltalia.WebToolz.MailChimp.Settings.Username'",
                                connection)
                            .ExecuteScalar().ToString();

                        mailChimpApiPassword = new SqlCommand(
                                "SELECT LongValue FROM System_Params WHERE ParameterName LIKE 'Beltalia.WebToolz.MailChimp.Settings.Password'",
                                connection)
                            .ExecuteScalar().ToString();
                    }
                    catch (Exception e)
                    {
                        _errorOutputs.Add("MailChimp Batch Processing credentials: " + e.Message);
                        return;
                    }
                }

                BatchProcessingRequest batchProcessingRequest = new BatchProcessingRequest();

                // The array is sized to the Operation count and filled in document order through
                // index i, so element positions match the XML order.
                int numberOfOperations = mailChimpBatchProcessingData.Descendants("Operation").Count();
                batchProcessingRequest.operations = new Operation[numberOfOperations];

                int i = 0;
                foreach (XElement operation in mailChimpBatchProcessingData.Descendants("Operation"))
                {
                    // Each operation uses the first matching descendant for each field. Stripping
                    // tabs, carriage returns and line feeds from Body also removes them inside
                    // JSON string values, while spaces are kept.
                    Operation batchOperation = new Operation
                    {
                        method = operation.Descendants("Method").First().Value.ToString(),
                        path = operation.Descendants("Path").First().Value.ToString(),
                        operation_id = operation.Descendants("OperationId").First().Value.ToString(),
                        //We are removing Tab and New line character
                        body = System.Text.RegularExpressions.Regex.Replace(operation.Descendants("Body").First().Value.ToString(), @"\t|\n|\r",string.Empty)
                    };

                    batchProcessingRequest.operations[i] = batchOperation;
                    i++;
                }

                string batchProcessingRequestJsonDataAsString = JsonConvert.SerializeObject(batchProcessingRequest);

                // The header value is Base64 of "username:password" encoded as ISO-8859-1 bytes,
                // after the stored password is decrypted.
                var authenticationBytes = Encoding.GetEncoding("ISO-8859-1").GetBytes(mailChimpApiUsername + ":" + new CCrypto().Decrypt(mailChimpApiPassword));
                var authenticationHeader = Convert.ToBase64String(authenticationBytes);

                // The endpoint is plain concatenation, so a stored URL ending in "/" yields
                // "//batches".
                var client = new RestSharp.RestClient(mailChimpApiUrl + "/batches");
                var request = new RestSharp.RestRequest(RestSharp.Method.POST);
                request.AddHeader("Cache-Control", "no-cache");
                request.AddHeader("Content-Type", "application/json");
                request.AddHeader("Authorization", "Basic " + authenticationHeader);
                request.AddParameter("application/json", batchProcessingRequestJsonDataAsString, RestSharp.ParameterType.RequestBody);
                RestSharp.IRestResponse response = client.Execute(request);

                // Only status 200 counts as success. Any other code, including other 2xx codes, is
                // reported with its number and the error message, or the response body when there
                // is no error message.
                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    BatchProcessingResponse statusResponse =
                        JsonConvert.DeserializeObject<BatchProcessingResponse>(response.Content.ToString());

                    // Unlike the SMS log, this table is not created here and must already exist
                    // for the insert to succeed.
                    using (SqlConnection connection = new SqlConnection(iboAdmin.ConnectionString))
                    {
                        connection.Open();

                        using (SqlCommand command = new SqlCommand
                        {
                            Connection = connection
                        })
                        {
                            command.CommandText =
                                @"INSERT INTO [dbo].[tblZen_MailChimp_Batch]
                                                                               ( [BatchId]
                                                                                ,[Status]
                                                                                ,[TotalOperations]
                                                                                ,[FinishedOperations]
                                                                                ,[ErroredOperations]
                                                                                ,[SubmittedAt]
                                                                                ,[CompletedAt] )
                                                                         VALUES
                                                                               (@BatchId
                                                                               ,@Status
                                                                               ,@TotalOperations
                                                                               ,@FinishedOperations
                                                                               ,@ErroredOperations
                                                                               ,@SubmittedAt
                                                                               ,@CompletedAt)";
                            command.Parameters.AddWithValue("@BatchId", statusResponse.id);
                            command.Parameters.AddWithValue("@Status", statusResponse.status);
                            command.Parameters.AddWithValue("@TotalOperations",
                                statusResponse.total_operations);
                            command.Parameters.AddWithValue("@FinishedOperations",
                                statusResponse.finished_operations);
                            command.Parameters.AddWithValue("@ErroredOperations",
                                statusResponse.errored_operations);
                            command.Parameters.AddWithValue("@SubmittedAt", statusResponse.submitted_at);
                            // When completed_at is null, the date parsed from the literal is
                            // written instead, so the column never receives NULL from this path.
                            command.Parameters.AddWithValue("@CompletedAt",
                                (statusResponse.completed_at == null ? DateTime.Parse("1900-01-01"): statusResponse.completed_at));
                            command.ExecuteNonQuery();
                        }
                    }
                }
                else
                {
                    _errorOutputs.Add("MailChimp Batch Processing: " + (int)response.StatusCode + " " + (response.ErrorMessage ?? response.Content));
                }
            }
        }

    }
}
