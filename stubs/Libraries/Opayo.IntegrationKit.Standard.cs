// Stand-in for Opayo.IntegrationKit.Standard (Opayo/Sage Pay's .NET integration kit): the message
// interfaces and the data object the project's SagePay wrappers fill, and a gateway that sends
// nothing and answers every request declined (NotAuthed). Only a test's own call may set
// Gateway.AnswerPaid to make it answer Ok.
using System;

namespace Opayo.IntegrationKit.Standard
{
    // The notification page parses the posted protocol text ("4.00" as V_400) and status ("OK") by name.
    public enum ProtocolVersion { V400, V_400 = V400 }
    public enum TransactionType { Payment }
    public enum ResponseStatus { Ok, NotAuthed, Error, AsynchronousComplete, OK = Ok }
    public enum CardType { None, Unknown, VISA, MC, AMEX, JCB, DINERS }
    public enum CheckResult { NotProvided }
    public enum FraudResponse { None }
    public enum ThreeDSecureStatus { Disabled }

    /// <summary>One object for every request and answer: the wrappers fill it as a request, the
    /// gateway answers with another, and the notification page fills one from the posted form.</summary>
    public class DataObject : Messages.IServerPayment, Messages.IServerPaymentResult, Messages.IDirectPayment,
        Messages.IDirectPaymentResult, Messages.IVoidRequest, Messages.IServerNotificationRequest
    {
        public ProtocolVersion VpsProtocol { get; set; }
        public TransactionType TransactionType { get; set; }
        public string AccountType { get; set; }
        public string Vendor { get; set; }
        public string VendorTxCode { get; set; }
        public decimal Amount { get; set; }
        public string Currency { get; set; }
        public string Description { get; set; }
        public string Basket { get; set; }
        public string CustomerEmail { get; set; }
        public string BillingFirstnames { get; set; }
        public string BillingSurname { get; set; }
        public string BillingAddress1 { get; set; }
        public string BillingAddress2 { get; set; }
        public string BillingCity { get; set; }
        public string BillingPostCode { get; set; }
        public string BillingCountry { get; set; }
        public string BillingState { get; set; }
        public string BillingPhone { get; set; }
        public string DeliveryFirstnames { get; set; }
        public string DeliverySurname { get; set; }
        public string DeliveryAddress1 { get; set; }
        public string DeliveryAddress2 { get; set; }
        public string DeliveryCity { get; set; }
        public string DeliveryPostCode { get; set; }
        public string DeliveryCountry { get; set; }
        public string DeliveryState { get; set; }
        public string DeliveryPhone { get; set; }
        public int AllowGiftAid { get; set; }
        public int ApplyAvsCv2 { get; set; }
        public int Apply3dSecure { get; set; }
        public string NotificationUrl { get; set; }
        public int CreateToken { get; set; }
        public CardType CardType { get; set; }
        public string CardHolder { get; set; }
        public string CardNumber { get; set; }
        public string StartDate { get; set; }
        public string ExpiryDate { get; set; }
        public string Cv2 { get; set; }

        public ResponseStatus Status { get; set; }
        public string StatusDetail { get; set; }
        public string VpsTxId { get; set; }
        public string SecurityKey { get; set; }
        public string NextUrl { get; set; }
        public string BankAuthCode { get; set; }
        public int TxAuthNo { get; set; }
        public CheckResult AddressResult { get; set; }
        public string AddressStatus { get; set; }
        public string AvsCv2 { get; set; }
        public string Cavv { get; set; }
        public CheckResult Cv2Result { get; set; }
        public FraudResponse FraudResponse { get; set; }
        public int GiftAid { get; set; }
        public string Last4Digits { get; set; }
        public string PayerStatus { get; set; }
        public CheckResult PostCodeResult { get; set; }
        public ThreeDSecureStatus ThreeDSecureStatus { get; set; }
        public string Token { get; set; }
    }

    /// <summary>Sends nothing anywhere.</summary>
    public static class Gateway
    {
        /// <summary>Set only by a test's own call: answers Ok instead of NotAuthed.</summary>
        public static bool AnswerPaid { get; set; }

        public static DataObject Send(DataObject request, string url)
        {
            var answer = new DataObject { VendorTxCode = request.VendorTxCode, Status = ResponseStatus.NotAuthed, StatusDetail = "Declined: no Opayo gateway is reachable from here." };
            if (AnswerPaid)
            {
                answer.Status = ResponseStatus.Ok;
                answer.StatusDetail = "Paid (test)";
                answer.VpsTxId = "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}";
                answer.SecurityKey = Guid.NewGuid().ToString("N").Substring(0, 10).ToUpperInvariant();
            }
            return answer;
        }
    }
}

namespace Opayo.IntegrationKit.Standard.Messages
{
    public interface IBasicResult
    {
        ResponseStatus Status { get; set; }
        string StatusDetail { get; set; }
    }

    public interface IPaymentStatusResult : IBasicResult
    {
        string VendorTxCode { get; set; }
        string VpsTxId { get; set; }
    }

    public interface IPaymentRequest
    {
        ProtocolVersion VpsProtocol { get; set; }
        TransactionType TransactionType { get; set; }
        string AccountType { get; set; }
        string Vendor { get; set; }
        string VendorTxCode { get; set; }
        decimal Amount { get; set; }
        string Currency { get; set; }
        string Description { get; set; }
        string BillingFirstnames { get; set; }
        string BillingSurname { get; set; }
        string BillingAddress1 { get; set; }
        string BillingCity { get; set; }
        string BillingPostCode { get; set; }
        string BillingCountry { get; set; }
        string BillingState { get; set; }
        string DeliveryFirstnames { get; set; }
        string DeliverySurname { get; set; }
        string DeliveryAddress1 { get; set; }
        string DeliveryCity { get; set; }
        string DeliveryPostCode { get; set; }
        string DeliveryCountry { get; set; }
        string DeliveryState { get; set; }
    }

    public interface IServerPayment : IPaymentRequest
    {
        string Basket { get; set; }
        string CustomerEmail { get; set; }
        string BillingAddress2 { get; set; }
        string BillingPhone { get; set; }
        string DeliveryAddress2 { get; set; }
        string DeliveryPhone { get; set; }
        int AllowGiftAid { get; set; }
        int ApplyAvsCv2 { get; set; }
        int Apply3dSecure { get; set; }
        string NotificationUrl { get; set; }
        int CreateToken { get; set; }
    }

    public interface IServerPaymentResult : IBasicResult
    {
        string VpsTxId { get; set; }
        string SecurityKey { get; set; }
        string NextUrl { get; set; }
    }

    public interface IDirectPayment : IPaymentRequest
    {
        CardType CardType { get; set; }
        string CardHolder { get; set; }
        string CardNumber { get; set; }
        string StartDate { get; set; }
        string ExpiryDate { get; set; }
        string Cv2 { get; set; }
    }

    public interface IDirectPaymentResult : IBasicResult
    {
        string VpsTxId { get; set; }
        string SecurityKey { get; set; }
        string BankAuthCode { get; set; }
    }

    public interface IVoidRequest
    {
        string Vendor { get; set; }
        string VendorTxCode { get; set; }
        string VpsTxId { get; set; }
        string SecurityKey { get; set; }
        int TxAuthNo { get; set; }
    }

    public interface IServerNotificationRequest : IPaymentStatusResult
    {
        CheckResult AddressResult { get; set; }
        string AddressStatus { get; set; }
        string AvsCv2 { get; set; }
        string BankAuthCode { get; set; }
        CardType CardType { get; set; }
        string Cavv { get; set; }
        CheckResult Cv2Result { get; set; }
        string ExpiryDate { get; set; }
        FraudResponse FraudResponse { get; set; }
        int GiftAid { get; set; }
        string Last4Digits { get; set; }
        string PayerStatus { get; set; }
        CheckResult PostCodeResult { get; set; }
        ThreeDSecureStatus ThreeDSecureStatus { get; set; }
        string Token { get; set; }
        int TxAuthNo { get; set; }
    }
}
