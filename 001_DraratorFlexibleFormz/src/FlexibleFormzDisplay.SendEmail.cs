/*
 * Accepts email requests, queues each one to run in the background, checks every address and sends
 * it over SMTP, recording progress in SQL tables. SendEmail, or SendEmailInBulk once per Email
 * element, takes a batch number from a counter procedure and queues SendEmailWrapperAsync. The
 * wrapper keeps one in-memory list of log lines, and SendEmailSingleAsync fills and updates that
 * list through SendEmailLog. InsertLog then writes the list out in a finally block. Calls to
 * SendEmailLog with process "S" also insert a row at once into a separate sent-on table. The file
 * also switches the on-behalf-of contact, uploads a file to SharePoint and renders an Adobe
 * Connect label.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net.Mail;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.UI.HtmlControls;
using System.Web.Hosting;
using System.Xml.Linq;
using Asi;
using Asi.Web.UI;
using Asi.Web.UI.WebControls;
using Asi.iBO;
using System.Data.SqlClient; 
using System.Data;
using DnsClient;
using Asi.Security.Utility;

namespace Drarator.FlexibleFormz
{
    public partial class FlexibleFormzDisplay : iPartDisplayBase
    {
        #region Send Email

        /// <summary>
        /// Runs on the request thread. An empty or null to returns before a batch number is used,
        /// so nothing is queued and the session is left alone. The batch number and BaseUrl are
        /// read here into locals, and the queued lambda captures those values. When useReplyTo or
        /// useAttachments is false, an empty string is passed, so the worker skips that field.
        /// After queuing, the batch number is stored in session; each later call overwrites it.
        /// </summary>
        private void SendEmail(string to, string from, string replyTo, string cc, string bcc, string attachments, string subject, string body, bool isBodyHtml, bool useAttachments, bool useReplyTo, bool separateEmailsForEachTo)
        {
            // return if no receipients
            if (string.IsNullOrEmpty(to))
                return;

            // update batch counter
            var batch = GetNextEmailBatchNumber();

            // add url to be passed to the background worker
            var baseUrl = BaseUrl;

            //queue email sending
            HostingEnvironment.QueueBackgroundWorkItem(
                    cancellationToken =>
                        SendEmailWrapperAsync(
                            batch,
                            from,
                            to,
                            subject,
                            body,
                            isBodyHtml,
                            cc,
                            bcc,
                            useReplyTo ? replyTo : string.Empty,
                            useAttachments ? attachments : string.Empty,
                            separateEmailsForEachTo,
                            baseUrl,
                            cancellationToken
                            )
                );

            // add batch number to session to be used by the ajax function
            HttpContext.Current.Session["ZenWtSendEmailBatchId"] = batch.ToString();
        }

        /// <summary>
        /// Top of the background work item. It chooses between one message for the whole comma list
        /// and one message per distinct address, under the same batch number. Cancellation from the
        /// hosting environment is swallowed here so the work item ends quietly. Log lines collected
        /// so far are still written.
        /// </summary>
        private static async Task SendEmailWrapperAsync(
            int batch,
            string from,
            string to,
            string subject,
            string body,
            bool isBodyHtml,
            string cc,
            string bcc,
            string replyTo,
            string attachments,
            bool separateEmailsForEachTo,
            string baseUrl,
            CancellationToken cancellationToken)
        {
            // Shared by every SendEmailSingleAsync call in this work item and only written to the
            // database once, in the finally block.
            var sendEmailLog = new List<SendEmailLogLine>();
            try
            {
                // One message whose To holds every address in the comma-separated list.
                if (!separateEmailsForEachTo)
                {
                    await SendEmailSingleAsync(
                        sendEmailLog,
                        batch,
                        from,
                        to,
                        subject,
                        body,
                        isBodyHtml,
                        cc,
                        bcc,
                        replyTo,
                        attachments,
                        separateEmailsForEachTo,
                        baseUrl,
                        cancellationToken);
                }
                else
                {
                    var separateEmails = to.Split(',').Select(e => e.Trim()).Distinct().ToList();
                    foreach (var singleTo in separateEmails)
                    {
                        // Checked between recipients so a shutdown stops the remaining sends. The
                        // exception is caught below, so the loop ends without an error.
                        cancellationToken.ThrowIfCancellationRequested();
                        // Each address gets its own token and log line. A failed recipient is
                        // logged inside the call and does not stop the loop; only cancellation
                        // escapes it.
                        await SendEmailSingleAsync(
                            sendEmailLog,
                            batch,
                            from,
                            singleTo,
                            subject,
                            body,
                            isBodyHtml,
                            cc,
                            bcc,
                            replyTo,
                            attachments,
                            separateEmailsForEachTo,
                            baseUrl,
                            cancellationToken);
                    }
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
            }
            finally
            {
                // Runs on success, cancellation or any other exception, so lines added before a
                // failure still reach tblZen_WT_SendEmail_Log.
                InsertLog(sendEmailLog);
            }
        }

        /// <summary>
        /// Builds and sends one MailMessage and tracks it by a fresh token. A To address that fails
        /// validation, or whose domain has no MX records, makes the method return without sending
        /// anything. Bad CC, BCC or reply-to entries are only logged and skipped.
        /// separateEmailsForEachTo is used only for the log line.
        /// </summary>
        private static async Task SendEmailSingleAsync(
            ICollection<SendEmailLogLine> sendEmailLog,
            int batch,
            string from,
            string to,
            string subject,
            string body,
            bool isBodyHtml,
            string cc,
            string bcc,
            string replyTo,
            string attachments,
            bool separateEmailsForEachTo,
            string baseUrl,
            CancellationToken cancellationToken)
        {
            // Format "N" gives 32 hex digits without hyphens. This fits the varchar(40) Token
            // columns and is safe in the tracking-image query string.
            var token = Guid.NewGuid().ToString("N");
            // Process "I" adds the line with its creation time. Every later SendEmailLog call for
            // this token updates this same line rather than adding one.
            SendEmailLog(sendEmailLog, batch, to, from, body, subject, cc, bcc, replyTo, separateEmailsForEachTo, token, attachments, DateTime.Now, null, null, null, "I");
            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                // A malformed from address makes MailAddress throw FormatException, which the
                // general catch below logs against this token.
                using (var mail = new MailMessage())
                {
                    mail.From = new MailAddress(from);
                    mail.Subject = subject;
                    mail.Body = body;
                    mail.IsBodyHtml = isBodyHtml;
                    // The parameterless SmtpClient takes its host and credentials from the
                    // application's mail settings configuration.
                    using (var client = new SmtpClient())
                    {
                        // Only HTML bodies get the zero-size tracking image, whose URL carries the
                        // token. Plain-text messages are never tracked.
                        if (isBodyHtml)
                        {
                            // append tracker at the end of the email
                            var imgTag = "<img src=\"" + baseUrl + "/iParts/Drarator/Flexible%20Formz/WebServices/EmailRead.aspx?token=" +
                                        token +
                                        "\" alt=\"\" width=\"0\" height=\"0\" style =\"width: 0px; height: 0px; border: 0px;\" /> ";
                            // The logged body was captured before this line, so the stored body
                            // does not contain the image tag.
                            mail.Body = mail.Body + imgTag;
                        }

                        // get mx exceptions
                        var mxExceptionUrls = MxUrlExceptions();

                        var emailAddressValidation = new System.ComponentModel.DataAnnotations.EmailAddressAttribute();
                        // When sending one message per recipient, the caller has already split the
                        // list, so this normally yields a single address.
                        var separateTos = to.Split(',').Select(e => e.Trim()).Distinct().ToList();
                        foreach (var emailAddress in separateTos)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            // One invalid To address aborts the whole message (see the return
                            // below), unlike CC, BCC and reply-to, which skip bad entries.
                            if (emailAddressValidation.IsValid(emailAddress))
                            {
                                try
                                {
                                    // for every exceptions, do not perform MX Lookup
                                    if (mxExceptionUrls.Any(e => emailAddress.IndexOf(e, StringComparison.InvariantCultureIgnoreCase) != -1))
                                    {
                                        mail.To.Add(new MailAddress(emailAddress));
                                    }
                                    else
                                    {
                                        // check if email domain exists using Dns query
                                        var lookup = new LookupClient();
                                        // The domain is the text after the first '@'. The query
                                        // does not receive the cancellation token, so the token is
                                        // checked again right after it completes.
                                        var result = await lookup.QueryAsync(emailAddress.Split('@')[1], QueryType.MX);
                                        cancellationToken.ThrowIfCancellationRequested();
                                        // Only MX records count. A domain that answers with other
                                        // record types but no MX is treated as non-existent.
                                        if (result.Answers.MxRecords().Any())
                                        {
                                            mail.To.Add(new MailAddress(emailAddress));
                                        }
                                        else
                                        {
                                            //email address domain not exist in DNS
                                            SendEmailLog(sendEmailLog, null, null, null, null, null, null,
                                                null, null, null, token, null, null, null, DateTime.Now,
                                                "Domain of Email Address " + emailAddress + " does not exist.", "U");
                                            // Returns without sending. The log line keeps this
                                            // message and no sent time, and no sent-on row is
                                            // written.
                                            return;
                                        }
                                    }
                                }
                                catch (DnsResponseException err)
                                {
                                    // log dns error in the log. but still add email to the recipients
                                    SendEmailLog(sendEmailLog, null, null, null, null, null, null,
                                        null, null, null, token, null, null, null, DateTime.Now,
                                        "DnsClient: " + err.Message + ", " + (err.InnerException?.Message ?? string.Empty), "U");

                                    // A DNS failure is not treated as proof that the domain is
                                    // missing, so the address is still added. If the send later
                                    // succeeds, the line has both this message and a sent time.
                                    mail.To.Add(new MailAddress(emailAddress));
                                }
                            }
                            else
                            {
                                //invalid email address
                                SendEmailLog(sendEmailLog, null, null, null, null, null, null,
                                    null, null, null, token, null, null, null, DateTime.Now,
                                    "Email Address " + emailAddress + " invalid.", "U");
                                return;
                            }
                        }

                        // cc must not be null; a null would throw here and be logged by the
                        // general catch. Callers in this file pass empty strings instead.
                        if (!cc.Equals(string.Empty))
                        {
                            // Same split, trim and ordinal de-duplication as the To list.
                            var ccs = cc.Split(',').Select(e => e.Trim()).Distinct().ToList();
                            foreach (var emailAddress in ccs)
                            {
                                // An invalid CC entry is logged against the token and skipped, and
                                // sending continues. Each such log overwrites the previous
                                // exception message on the line.
                                if (emailAddressValidation.IsValid(emailAddress))
                                    mail.CC.Add(new MailAddress(emailAddress));
                                else
                                    SendEmailLog(sendEmailLog, null, null, null, null, null, null,
                                        null, null, null, token, null, null, null, DateTime.Now,
                                        "Email Address " + emailAddress + " invalid.", "U");
                            }
                        }

                        // Same rules as CC: split, trim, de-duplicate, and skip invalid entries
                        // with a log.
                        if (!bcc.Equals(string.Empty))
                        {
                            var bccs = bcc.Split(',').Select(e => e.Trim()).Distinct().ToList();
                            foreach (var emailAddress in bccs)
                            {
                                if (emailAddressValidation.IsValid(emailAddress))
                                    mail.Bcc.Add(new MailAddress(emailAddress));
                                else
                                    SendEmailLog(sendEmailLog, null, null, null, null, null, null,
                                        null, null, null, token, null, null, null, DateTime.Now,
                                        "Email Address " + emailAddress + " invalid.", "U");
                            }
                        }

                        // Reply-to entries become ReplyToList items. It is empty whenever
                        // SendEmail was called with useReplyTo false.
                        if (!replyTo.Equals(string.Empty))
                        {
                            var replyTos = replyTo.Split(',').Select(e => e.Trim()).Distinct().ToList();
                            foreach (var emailAddress in replyTos)
                            {
                                if (emailAddressValidation.IsValid(emailAddress))
                                    mail.ReplyToList.Add(new MailAddress(emailAddress));
                                else
                                    SendEmailLog(sendEmailLog, null, null, null, null, null, null,
                                        null, null, null, token, null, null, null, DateTime.Now,
                                        "Email Address " + emailAddress + " invalid.", "U");
                            }
                        }

                        // Attachment entries are file paths split on commas but not trimmed, so
                        // "a.pdf, b.pdf" yields " b.pdf" with a leading space. A path the
                        // Attachment constructor cannot open throws and is logged by the general
                        // catch.
                        if (!attachments.Equals(string.Empty))
                            attachments.Split(',')
                                .Distinct()
                                .ToList()
                                .ForEach(attachment => mail.Attachments.Add(new Attachment(attachment)));

                        // Last cancellation check before the network send.
                        cancellationToken.ThrowIfCancellationRequested();
                        // Ties the token to SendAsyncCancel so a shutdown aborts a send in
                        // progress. The registration is disposed before the client, so the
                        // callback cannot reach a disposed client.
                        using (cancellationToken.Register(client.SendAsyncCancel))
                        {
                            // Reaching the success log below requires this await to finish without
                            // throwing.
                            await client.SendMailAsync(mail);
                        }
                    }
                }

                // log success sent
                SendEmailLog(sendEmailLog, null, null, null, null, null, null,
                    null, null, null, token, null, null, DateTime.Now, null, null, "S");

            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Recorded with process "S", so besides setting the exception on the line, a
                // sent-on row with a null time is inserted.
                SendEmailLog(sendEmailLog, null, null, null, null, null, null, null, null, null, token, null, null, null, DateTime.Now, "Send cancelled.", "S");
                // Rethrown so the wrapper stops processing any remaining recipients.
                throw;
            }
            catch (Exception err)
            {
                // log error in sending email
                SendEmailLog(sendEmailLog, null, null, null, null, null, null, null, null, null, token, null, null, null, DateTime.Now,
                    err.Message + " Inner Exception: " +
                    (err.InnerException?.Message ?? string.Empty), "S");
            }
        }

        /// <summary>
        /// domains for which the mx lookup is skipped
        /// </summary>
        /// <returns></returns>
        private static List<string> MxUrlExceptions()
        {
            // Returns every Url in the exception table, or an empty list, in which case every
            // domain is looked up. Runs once per SendEmailSingleAsync call, so each message
            // reopens a connection.
            var mxExceptions = new List<string>();
            using (var con = new SqlConnection(iboAdmin.ConnectionString))
            {
                con.Open();
                using (var command = new SqlCommand
                {
                    Connection = con,
                    CommandType = CommandType.Text
                })
                {
                    // Creates the exception table on first use, so a fresh database returns an
                    // empty list instead of failing.
                    command.CommandText = @"
                                IF (NOT EXISTS (SELECT 1 
                                                 FROM INFORMATION_SCHEMA.TABLES 
                                                 WHERE TABLE_SCHEMA = 'dbo' 
                                                 AND  TABLE_NAME = 'tblZen_WT_SendEmail_MX_Lockup_Exceptions'))
                                BEGIN
                                    CREATE TABLE [dbo].[tblZen_WT_SendEmail_MX_Lockup_Exceptions](
	                                    [Url] [varchar](255) NOT NULL
                                    ) ON [PRIMARY]
                                END
                            ";
                    command.ExecuteNonQuery();

                    command.CommandText = @"SELECT [Url] FROM tblZen_WT_SendEmail_MX_Lockup_Exceptions";
                    using (var reader = command.ExecuteReader())
                    {
                        // The reader is indexed by "url" while the column is [Url]. SqlDataReader
                        // falls back to a case-insensitive name match, so this still resolves.
                        while (reader.Read())
                            mxExceptions.Add(reader["url"].ToString());
                    }
                }
            }
            return mxExceptions;
        }

        /// <summary>
        /// SendEmail Log
        /// </summary>
        /// <param name="sendEmailLog">list of SendEmailLogLine</param>
        /// <param name="batch">the current batch of log</param>
        /// <param name="to">recipients. can be separated by comma.</param>
        /// <param name="from">sender.</param>
        /// <param name="body">send email body.</param>
        /// <param name="subject">send email subject.</param>
        /// <param name="cc">send email cc. can be separated by comma.</param>
        /// <param name="bcc">send email bcc. can be separated by comma.</param>
        /// <param name="replyTo">send email replyTo. can be separated by comma.</param>
        /// <param name="multipleRecipients">whether a separate email is sent to each recipient</param>
        /// <param name="token">unique key of the log line.</param>
        /// <param name="attachments">send email attachments</param>
        /// <param name="messageCreatedOn">Value set when the element was created.</param>
        /// <param name="messageSentOn">Value set when the message was sent by SMTP server.</param>
        /// <param name="exceptionOn">Value set when an exception is thrown.</param>
        /// <param name="exception">Exception Message.</param>
        /// <param name="process">I = Inserted, U = Updated, S = Sent</param>
        private static void SendEmailLog(
            ICollection<SendEmailLogLine> sendEmailLog,
            int? batch,
            string to,
            string from,
            string body,
            string subject,
            string cc,
            string bcc,
            string replyTo,
            bool? multipleRecipients,
            string token,
            string attachments,
            DateTime? messageCreatedOn,
            DateTime? messageSentOn,
            DateTime? exceptionOn,
            string exception,
            string process = "I")
        {
            // Process "I" appends a new line. Any other process updates existing lines with the
            // same token: exception fields when a message is given, otherwise only MessageSentOn.
            // A "U" or "S" call whose token has no line changes nothing in the list.
            if (process.Equals("I"))
                sendEmailLog.Add(new SendEmailLogLine
                {
                    Batch = batch,
                    Token = token,
                    EmailFrom = from,
                    EmailAddressTo = to,
                    EmailAddressCC = cc,
                    EmailAddressBCC = bcc,
                    EmailReplyTo = replyTo,
                    Subject = subject,
                    Body = body,
                    MultipleRecipients = multipleRecipients,
                    Attachments = attachments,
                    MessageCreatedOn = messageCreatedOn,
                    Exception = false
                });
            else if (!string.IsNullOrEmpty(exception))
                foreach (var l in sendEmailLog.Where(l => l.Token.Equals(token)))
                {
                    // Always true in this branch, since the else-if already required a non-empty
                    // message.
                    l.Exception = !string.IsNullOrEmpty(exception);
                    l.ExceptionMessage = exception;
                    // A later call with another message replaces this one, so a line keeps only
                    // the last recorded exception.
                    l.ExceptionOn = exceptionOn;
                }
            else
                foreach (var l in sendEmailLog.Where(l => l.Token.Equals(token)))
                {
                    // Reached by the success call, which passes a sent time and no exception
                    // message.
                    l.MessageSentOn = messageSentOn;
                }

            // Send email sent success update the tblZen_WT_SendEmail_MessageSentOn_Log
            if (process.Equals("S"))
            {
                // Runs for every "S" call, including cancellations and send failures, which pass a
                // null sent time. Errors are only logged, so this bookkeeping never breaks the
                // send path.
                try
                {
                    using (var con = new SqlConnection(iboAdmin.ConnectionString))
                    {
                        con.Open();
                        using (var command = new SqlCommand
                        {
                            Connection = con,
                            CommandType = CommandType.Text
                        })
                        {
                            // Creates the sent-on table if missing, then inserts without a column
                            // list. The two values fill Token and MessageSentOn in order, and ID
                            // is generated.
                            command.CommandText = @"
                                    IF (NOT EXISTS (SELECT 1 
                                                         FROM INFORMATION_SCHEMA.TABLES 
                                                         WHERE TABLE_SCHEMA = 'dbo' 
                                                         AND  TABLE_NAME = 'tblZen_WT_SendEmail_MessageSentOn_Log'))
                                        BEGIN
                                            CREATE TABLE [dbo].[tblZen_WT_SendEmail_MessageSentOn_Log](
                                             [ID] [int] IDENTITY(1,1) NOT NULL,
                                             [Token] [varchar](40) NOT NULL,
                                             [MessageSentOn] [datetime] NULL
                                            )
                                        END

                                    INSERT [dbo].[tblZen_WT_SendEmail_MessageSentOn_Log]
                                           VALUES ( @Token, @Sent ) 
                                 ";
                            // AddWithValue with a null value leaves the parameter unsupplied and
                            // the command fails, so null is mapped to DBNull.
                            command.Parameters.AddWithValue("@Sent", messageSentOn == null ? (object)DBNull.Value : messageSentOn);
                            command.Parameters.AddWithValue("@Token", token);
                            command.ExecuteNonQuery();
                        }
                    }
                }
                catch (Exception err)
                {
                    // Uses a fixed logger name rather than the class name, so entries from this
                    // file appear under that category.
                    var log = AsiLogger.GetLogger("Beltalia.WebToolz.SendEmailControl");
                    log.Error("Updating tblZen_WT_SendEmail_MessageSentOn_Log MessageSentOn: " + err.Message);
                }
            }
        }

        /// <summary>
        /// Insert Log
        /// </summary>
        /// <param name="sendEmailLog">list of SendEmailLogLine</param>
        private static void InsertLog(ICollection<SendEmailLogLine> sendEmailLog)
        {
            // Writes each collected line as a row of tblZen_WT_SendEmail_Log. There is no
            // transaction, so a failure partway leaves the earlier rows inserted and is only
            // logged.
            try
            {
                using (var con = new SqlConnection(iboAdmin.ConnectionString))
                {
                    con.Open();
                    using (var command = new SqlCommand
                    {
                        Connection = con,
                        CommandType = CommandType.Text
                    })
                    {
                        // Creates the main log table on first use, including columns this method
                        // never fills, such as MessageReadOn.
                        command.CommandText = @"
                                IF (NOT EXISTS (SELECT 1 
                                                 FROM INFORMATION_SCHEMA.TABLES 
                                                 WHERE TABLE_SCHEMA = 'dbo' 
                                                 AND  TABLE_NAME = 'tblZen_WT_SendEmail_Log'))
                                BEGIN
                                    CREATE TABLE [dbo].[tblZen_WT_SendEmail_Log](
                                     [ID] [int] IDENTITY(1,1) NOT NULL,
                                     [Batch] [int] NOT NULL,
                                     [Token] [varchar](40) NOT NULL,
                                     [EmailFrom] [varchar](500) NOT NULL,
                                     [EmailAddressTo] [varchar](max) NOT NULL,
                                     [EmailAddressCC] [varchar](max) NULL,
                                     [EmailAddressBCC] [varchar](max) NULL,
                                     [EmailReplyTo] [varchar](max) NULL,
                                     [Subject] [varchar](500) NOT NULL,
                                     [Body] [nvarchar](max) NOT NULL,
                                     [MultipleRecipients] [bit] NOT NULL,
                                     [Attachments] [varchar](max) NULL,
                                     [MessageCreatedOn] [datetime] NULL,
                                     [MessageSentOn] [datetime] NULL,
                                     [MessageReadOn] [datetime] NULL,
                                     [Exception] [bit] NULL,
                                     [ExceptionMessage] [varchar](max) NULL,
                                     [ExceptionOn] [datetime] NULL
                                     CONSTRAINT [PK_tblZen_WT_SendEmail_Log] PRIMARY KEY CLUSTERED 
                                    (
                                     [ID] ASC
                                    )WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]
                                    ) ON [PRIMARY] TEXTIMAGE_ON [PRIMARY]
                                END
                            ";
                        command.ExecuteNonQuery();

                        // An empty list still creates the table but inserts nothing.
                        foreach (var line in sendEmailLog)
                        {
                            // The same command object is reused for every line, so parameters from
                            // the previous row must be cleared before they are added again.
                            command.Parameters.Clear();
                            command.CommandText = @"
                            INSERT INTO [dbo].[tblZen_WT_SendEmail_Log]
                                    ([Batch]
                                    ,[Token]
                                    ,[EmailFrom]
                                    ,[EmailAddressTo]
                                    ,[EmailAddressCC]
                                    ,[EmailAddressBCC]
                                    ,[EmailReplyTo]
                                    ,[Subject]
                                    ,[Body]
                                    ,[MultipleRecipients]
                                    ,[Attachments]
                                    ,[MessageCreatedOn]
                                    ,[MessageSentOn]
                                    ,[Exception]
                                    ,[ExceptionMessage]
                                    ,[ExceptionOn])
                             VALUES
                                   (@Batch
                                   ,@Token
                                   ,@EmailFrom
                                   ,@EmailAddressTo
                                   ,@EmailAddressCC
                                   ,@EmailAddressBCC
                                   ,@EmailReplyTo
                                   ,@Subject
                                   ,@Body
                                   ,@MultipleRecipients
                                   ,@Attachments
                                   ,@MessageCreatedOn
                                    ,@Sent,@Exception,@ExceptionMessage,@ExceptionOn
                                   )
                        ";
                            // Batch and MultipleRecipients are always set, because only "I" calls
                            // create lines and they receive both values.
                            command.Parameters.AddWithValue("@Batch", line.Batch);
                            command.Parameters.AddWithValue("@Token", line.Token);
                            command.Parameters.AddWithValue("@EmailFrom", line.EmailFrom);
                            command.Parameters.AddWithValue("@EmailAddressTo", line.EmailAddressTo);
                            command.Parameters.AddWithValue("@EmailAddressCC", line.EmailAddressCC);
                            command.Parameters.AddWithValue("@EmailAddressBCC", line.EmailAddressBCC);
                            command.Parameters.AddWithValue("@EmailReplyTo", line.EmailReplyTo);
                            command.Parameters.AddWithValue("@Subject", line.Subject);
                            command.Parameters.AddWithValue("@Body", line.Body);
                            command.Parameters.AddWithValue("@MultipleRecipients", line.MultipleRecipients);
                            command.Parameters.AddWithValue("@Attachments", line.Attachments);
                            command.Parameters.AddWithValue("@MessageCreatedOn", line.MessageCreatedOn);
                            // Null is mapped to DBNull here and for the exception fields, because
                            // AddWithValue with null leaves the parameter unsupplied.
                            command.Parameters.AddWithValue("@Sent", line.MessageSentOn == null ? (object)DBNull.Value : line.MessageSentOn);
                            command.Parameters.AddWithValue("@Exception", line.Exception);
                            // A trailing newline is appended to each stored exception message.
                            command.Parameters.AddWithValue("@ExceptionMessage", line.ExceptionMessage == null ? (object)DBNull.Value : line.ExceptionMessage + "\n");
                            command.Parameters.AddWithValue("@ExceptionOn", line.ExceptionOn == null ? (object)DBNull.Value : line.ExceptionOn);

                            command.ExecuteNonQuery();
                        }
                    }
                }
            }
            catch (Exception err)
            {
                // Logged and swallowed, because this runs in the wrapper's finally block and a
                // throw there would end the work item with an error.
                var log = AsiLogger.GetLogger("Beltalia.WebToolz.SendEmailControl");
                log.Error("Inserting log into tblZen_WT_SendEmail_Log: " + err.Message);
            }
        }

        /// <summary>
        /// Get the counter for the Batch
        /// </summary>
        /// <returns>batch number</returns>
        private int GetNextEmailBatchNumber()
        {
            // Asks the counter procedure for the next value of the counter named after the log
            // table. It runs on the request thread, and any error propagates to SendEmail's caller
            // before anything is queued.
            using (var con = new SqlConnection(iboAdmin.ConnectionString))
            {
                con.Open();
                using (var command = new SqlCommand
                {
                    Connection = con,
                    CommandType = CommandType.StoredProcedure
                })
                {
                    command.CommandText = "[dbo].[sp_asi_GetCounter2]";
                    command.Parameters.AddWithValue("@CounterName", "tblZen_WT_SendEmail_Log");
                    command.Parameters.Add("@CounterValue", SqlDbType.Int);
                    command.Parameters["@CounterValue"].Direction = ParameterDirection.Output;
                    command.ExecuteNonQuery();
                    // The output value is parsed from its string form; a null output would make
                    // int.Parse throw.
                    return int.Parse(command.Parameters["@CounterValue"].Value.ToString());
                }
            }
        }
        #endregion

        /// <summary>
        /// Each Email element in the XML becomes its own SendEmail call with its own batch number.
        /// Because separateEmailsForEachTo is passed false, every address in an element's To shares
        /// one message.
        /// </summary>
        private void SendEmailInBulk(string sendEmailInBulkXmlString)
        {
            if (string.IsNullOrEmpty(sendEmailInBulkXmlString))
                return;

            var xDoc = new XDocument();
            try
            {
                // Parse errors are reported in _errorOutputs and nothing is sent.
                xDoc = XDocument.Parse(sendEmailInBulkXmlString);
            }
            catch (Exception e)
            {
                _errorOutputs.Add($"Send Email XML: {e.Message}");
                return;
            }

            // A document-wide check that To, Subject, Body and From each occur somewhere before
            // any Email element is processed.
            if (!xDoc.Descendants("To").Any() || !xDoc.Descendants("Subject").Any() || !xDoc.Descendants("Body").Any() || !xDoc.Descendants("From").Any())
                _errorOutputs.Add("Send Email XML not valid..");
            else
            {
                foreach (var email in xDoc.Descendants("Email"))
                {
                    // Checks per element. A failure returns, so any later Email elements are
                    // skipped, but earlier ones are already queued.
                    if (!email.Descendants("To").Any() || !email.Descendants("Subject").Any() || !email.Descendants("Body").Any() || !email.Descendants("From").Any())
                    {
                        _errorOutputs.Add("Send Email XML not valid.");
                        return;
                    }
                    else
                        SendEmail(
                            email.Element("To").Value,
                            email.Element("From").Value,
                            email.Element("ReplyTo")?.Value ?? string.Empty,
                            email.Element("CC")?.Value ?? string.Empty,
                            email.Element("BCC")?.Value ?? string.Empty,
                            email.Element("Attachments")?.Value ?? string.Empty,
                            email.Element("Subject").Value,
                            email.Element("Body").Value,
                            email.Element("IsBodyHtml")?.Value == "1",
                            !string.IsNullOrEmpty(email.Element("Attachments")?.Value),
                            !string.IsNullOrEmpty(email.Element("ReplyTo")?.Value),
                            false);
                }
            }
        }

        /// <summary>
        /// An empty id leaves the page unchanged. Otherwise it switches the on-behalf-of user,
        /// raises the page's change handler when the page is a DisplayPageBase, and reloads the
        /// same path.
        /// </summary>
        private void SetOnBehalfOfContact(string iMisId)
        {
            if (!string.IsNullOrEmpty(iMisId))
            {
                // The query string is captured before switching, so the redirect keeps the
                // original parameters.
                NameValueCollection queryString = HttpUtility.ParseQueryString(HttpContext.Current.Request.Url.Query);
                SecurityHelper.SetOnBehalfOfUser(iMisId);
                if (Page is DisplayPageBase page) { page.HandleOnBehalfOfChanged(this, new OnBehalfOfChangedEventArgs(queryString)); }
                // Passing true ends the current response after the redirect, so no code after this
                // call runs for the request.
                Page.Response.Redirect(HttpContext.Current.Request.Url.AbsolutePath + "?" + queryString, true);
            }
        }

        private void SpListFiles(string sharepointXmlString)
        {
        }

        /// <summary>
        /// Does nothing without a key. The upload result is kept in session under
        /// "Zen.WT.Sharepoint.UploadError", where later requests can read it; a null file makes
        /// ByteArrayContent throw.
        /// </summary>
        private void SpUploadFile(string webToolzKey, string subsite, string fileName, string folderName, byte[] file, string overwrite)
        {
            if (string.IsNullOrEmpty(webToolzKey))
                return;

            var sp = new Integrations.Sharepoint.Sharepoint();
            Session["Zen.WT.Sharepoint.UploadError"] = sp.FileUpload(webToolzKey, subsite, folderName, fileName, new ByteArrayContent(file), overwrite);
        }

        /// <summary>
        /// Adds a label for the control to the row when no column has been added, or otherwise to
        /// the column. The ref parameters are read but not reassigned here.
        /// </summary>
        private void AdobeConnectAddUsers(
            CoDefinition.ControlCollection control,
            ref bool columnAdded,
            ref HtmlGenericControl rowDiv,
            ref HtmlGenericControl columnDiv)
        {
            DraratorLicense check = CheckDraratorLicense("Beltalia.WebToolz.AdobeConnect");
            // Without a valid license, the license error text is shown in place of the control.
            if (!check.Valid) { rowDiv.Controls.Add(new StyledLabel { RenderPanelField = true, Text = check.ErrorMessage }); return; }
                
            var styledLabel = new StyledLabel { 
                ID = control.ControlId.ToString("N"),
                Caption = control.Label,
                RenderPanelField = control.RenderPanelField,
                PositionCaption = (SmartControl.ControlPosition)control.PositionCaption,
                Visible = ShowControl(control.ShowHide, control.Label, true)
            };
            if (!string.IsNullOrEmpty(control.DataAttributes)) {
                foreach (string attribute in control.DataAttributes.Split(';')) {
                    // Entries split on ';' become attributes. The name is the text before the
                    // first '=', and the value is everything after it with quotes removed:
                    // data-x="a=b" gives data-x with value a=b. Entries without '=' are ignored.
                    if (attribute.Contains("="))
                        styledLabel.Attributes.Add(attribute.Split('=')[0], attribute.Split(new[] { '=' }, 2)[1].Replace("\"", string.Empty));
                }
            }
            // Appends the control's classes, inserting a space only when the label already has
            // classes.
            styledLabel.CssClass = styledLabel.CssClass + (styledLabel.CssClass.Length > 0 ? " " : string.Empty) + control.CssClass;
            if (!columnAdded)
                rowDiv.Controls.Add(styledLabel);
            else
                columnDiv.Controls.Add(styledLabel);
        }
    }
}
