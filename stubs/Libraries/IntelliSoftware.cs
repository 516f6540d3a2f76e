// Stand-in for IntelliSoftware's IntelliSMS client: no SMS gateway is reachable, so every send
// fails with IntelliSMSException (ResultCode.NotSent).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace IntelliSoftware
{
    public enum ResultCode { NotSent }

    public class SendStatus
    {
        public string MessageId { get; set; }
        public string To { get; set; }
        public ResultCode ResultCode { get; set; }
    }

    public class SendStatusCollection : List<SendStatus> { }

    public class IntelliSMSException : Exception
    {
        public IntelliSMSException(ResultCode resultCode) : base("SMS not sent: no SMS gateway is reachable from here.") { ResultCode = resultCode; }
        public ResultCode ResultCode { get; }
    }

    public class IntelliSMS
    {
        public string Username { get; set; }
        public string Password { get; set; }

        public SendStatusCollection SendMsgToMultipleRecipients(StringCollection to, string text, string from) =>
            throw new IntelliSMSException(ResultCode.NotSent);
    }
}
