// Stand-in for Braintree (the Braintree/PayPal payments SDK): no network; the gateway hands out no
// client token, so nothing can be paid through it, and every sale is declined with a message. Only a
// test's own call may set TransactionGateway.AnswerPaid to have a sale succeed with a new transaction id.
using System;

namespace Braintree
{
    public class BraintreeGateway
    {
        public BraintreeGateway(string accessToken) { }
        public ClientTokenGateway ClientToken { get; } = new ClientTokenGateway();
        public TransactionGateway Transaction { get; } = new TransactionGateway();
    }

    public class ClientTokenGateway
    {
        public string Generate() => string.Empty;
    }

    public class TransactionGateway
    {
        /// <summary>Set only by a test's own call.</summary>
        public static bool AnswerPaid { get; set; }

        public Result<Transaction> Sale(TransactionRequest request) => AnswerPaid
            ? new Result<Transaction> { Target = new Transaction { Id = Guid.NewGuid().ToString("N").Substring(0, 8) } }
            : new Result<Transaction> { Message = "Processor Declined: the sale of " + request.Amount + " was not made" };
    }

    public class TransactionRequest
    {
        public decimal Amount { get; set; }
        public string PaymentMethodNonce { get; set; }
        public TransactionOptionsRequest Options { get; set; }
    }

    public class TransactionOptionsRequest
    {
        public bool? SubmitForSettlement { get; set; }
        public TransactionOptionsPayPalRequest PayPal { get; set; }
    }

    public class TransactionOptionsPayPalRequest
    {
        public string Description { get; set; }
    }

    public class Transaction
    {
        public string Id { get; set; }
    }

    public class Result<T>
    {
        public T Target { get; set; }
        public string Message { get; set; }
        public bool IsSuccess() => Target != null;
    }
}
