// Stand-in for PayPal Payflow Pro's .NET SDK (PayPal.Payments.*): no network; every transaction is
// answered declined (RESULT 12). Only a test's own call may set ReferenceTransaction.AnswerPaid to
// have it answered approved (RESULT 0).
using System;

namespace PayPal.Payments.DataObjects
{
    public class UserInfo
    {
        public UserInfo(string user, string vendor, string partner, string password) { }
    }

    public class PayflowConnectionData
    {
        public PayflowConnectionData(string hostAddress, int hostPort, int timeOut) { }
    }

    public class Currency
    {
        public Currency(decimal amount) { }
    }

    public class Invoice
    {
        public Currency Amt { get; set; }
        public string Comment1 { get; set; }
    }

    public class BaseTender
    {
        public BaseTender(string tender, object paymentDevice) { }
    }

    public class TransactionResponse
    {
        public int Result { get; set; }
        public string Pnref { get; set; }
        public string RespMsg { get; set; }
        public string AuthCode { get; set; }
        public string AVSAddr { get; set; }
        public string AVSZip { get; set; }
        public string IAVS { get; set; }
    }

    public class FraudResponse
    {
        public string PreFpsMsg { get; set; }
        public string PostFpsMsg { get; set; }
    }

    public class Response
    {
        public TransactionResponse TransactionResponse { get; set; }
        public FraudResponse FraudResponse { get; set; }
        public Common.Context TransactionContext { get; } = new Common.Context();
    }
}

namespace PayPal.Payments.Transactions
{
    using PayPal.Payments.DataObjects;

    public class ReferenceTransaction
    {
        /// <summary>Set only by a test's own call.</summary>
        public static bool AnswerPaid { get; set; }

        public ReferenceTransaction(string trxType, string origId, UserInfo userInfo, PayflowConnectionData connection, Invoice invoice, BaseTender tender, string requestId) { }

        public Response SubmitTransaction() => new Response
        {
            TransactionResponse = AnswerPaid
                ? new TransactionResponse { Result = 0, RespMsg = "Approved", Pnref = "T" + Guid.NewGuid().ToString("N").Substring(0, 11).ToUpperInvariant(), AuthCode = "TEST01" }
                : new TransactionResponse { Result = 12, RespMsg = "Declined" },
            FraudResponse = new FraudResponse()
        };
    }
}

namespace PayPal.Payments.Common
{
    public class Context
    {
        public int getErrorCount() => 0;
    }
}

namespace PayPal.Payments.Common.Utility
{
    public static class PayflowUtility
    {
        public static string RequestId => Guid.NewGuid().ToString("N");

        public static string GetStatus(DataObjects.Response response) =>
            "RESULT=" + response.TransactionResponse.Result + "&RESPMSG=" + response.TransactionResponse.RespMsg;
    }
}
