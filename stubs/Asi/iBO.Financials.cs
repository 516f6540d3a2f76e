// Stand-in for the host program's financial business objects (namespace Asi.iBO.Financials):
// batches and gifts are kept in memory for the life of the process; card payments are declined.
using System;
using System.Collections.Generic;
using System.Linq;
using Asi.iBO.ContactManagement;

namespace Asi.iBO.Financials
{
    public enum BatchPostingStatus { Open, Unposted, NotPosted, Pending, Closed }

    public class CBatch
    {
        private static readonly List<CBatch> Batches = new List<CBatch>();

        public CBatch(CContactUser user) { }

        public string BatchNumber { get; private set; }
        public string CashAccountCode { get; set; }
        public string Description { get; set; }
        public string CreatedBy { get; set; }
        public DateTime DateCreated { get; private set; }
        public BatchPostingStatus PostingStatus { get; set; }

        public void Save()
        {
            lock (Batches)
            {
                if (Batches.Contains(this)) return;
                BatchNumber = (Batches.Count + 1).ToString();
                DateCreated = DateTime.Now;
                Batches.Add(this);
            }
        }

        public static CBatch[] GetBatches(CContactUser user, BatchPostingStatus status, string createdBy = null)
        {
            lock (Batches)
                return Batches.Where(b => b.PostingStatus == status && (createdBy == null || b.CreatedBy == createdBy)).ToArray();
        }
    }

    public enum EnumPaymentType { Cash, CreditCard, CreditDebitCard }

    public class CPayment
    {
        public CPayment(CContactUser user) { }

        public decimal Amount { get; set; }
        public string CashAccountCode { get; set; }
        public EnumPaymentType PaymentType { get; set; }
        public string CreditCardNumber { get; set; }
        public string CreditDebitCardHoldersName { get; set; }
        public string CreditCardExpiration { get; set; }
        public string ReferenceNumber { get; set; }

        /// <summary>Card payments are declined here.</summary>
        public bool ProcessPayment(CAddressBasic address) => false;

        public bool Validate() => Amount > 0 && !string.IsNullOrEmpty(CashAccountCode);
    }

    public class CGift
    {
        private static readonly List<CGift> Gifts = new List<CGift>();
        private readonly List<CError> _errors = new List<CError>();

        public CGift(CContactUser user) { }

        public decimal Amount { get; set; }
        public CPayment Payment { get; set; }
        public CBatch Batch { get; set; }
        public string DonorContactId { get; set; }
        public DateTime ReceivedOn { get; set; }
        public string DistributionCode { get; set; }
        public string Note { get; set; }
        public string MemorialNameMessage { get; set; }
        public string MemorialContactId { get; set; }
        public string SoftCreditContactId { get; set; }
        public IEnumerable<CError> Errors => _errors;
        public int ErrorsCount => _errors.Count;

        /// <summary>Keeps the gift; one paid other than in cash is refused, its payment being declined.</summary>
        public void Save()
        {
            _errors.Clear();
            if (Payment != null && Payment.PaymentType != EnumPaymentType.Cash) _errors.Add(new CError("Payment declined."));
            else lock (Gifts) Gifts.Add(this);
        }
    }
}
