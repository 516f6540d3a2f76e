// Stand-in for the host program's commerce data contracts (namespace Asi.Soa.Commerce.DataContracts):
// carts, orders and their lines, invoices, payments and promotions.
using System.Collections.ObjectModel;
using Asi.Soa.Core.DataContracts;
using Asi.Soa.Membership.DataContracts;

namespace Asi.Soa.Commerce.DataContracts
{
    public class ItemSummaryData
    {
        public string ItemCode { get; set; }
    }

    public class ItemSetItemData : ItemSummaryData { }

    public class ProductItemData : ItemSummaryData { }

    public class OrderLineData
    {
        public string OrderLineId { get; set; }
        public int LineNumber { get; set; }
        public ItemSummaryData Item { get; set; }
        public MonetaryAmountData? UnitPrice { get; set; }
        public bool IsUnitPriceOverridden { get; set; }
        public QuantityData? QuantityOrdered { get; set; }
        public OrderLineDataCollection ChildOrderLines { get; set; }
    }

    public class OrderLineDataCollection : Collection<OrderLineData> { }

    public class CartData
    {
        public string CartId { get; set; }
        public string UserId { get; set; }
        public string UpdatedBy { get; set; }
        public ComboOrderData ComboOrder { get; set; }
    }

    public class CartSubmissionRequest
    {
        public CartData Cart { get; set; }
    }

    public class ComboOrderData
    {
        public CurrencyData Currency { get; set; }
        public OrderData Order { get; set; }
        public Collection<InvoiceSummaryData> Invoices { get; set; } = new Collection<InvoiceSummaryData>();
        public RemittanceDataCollection Payments { get; set; } = new RemittanceDataCollection();
    }

    public class OrderData
    {
        public string OrderNumber { get; set; }
        public CurrencyData Currency { get; set; }
        public OrderLineDataCollection Lines { get; set; } = new OrderLineDataCollection();
        public MonetaryAmountData? OrderTotal { get; set; }
        public MonetaryAmountData? OrderDiscount { get; set; }
        public OrderPricingInformationData Pricing { get; set; }
        public Collection<DeliveryData> Delivery { get; set; } = new Collection<DeliveryData>();
        public PartySummaryData SoldToCustomerParty { get; set; }
    }

    public class DeliveryData
    {
        public string AddressId { get; set; }
    }

    public class OrderPricingInformationData
    {
        public string DiscountCodes { get; set; } = string.Empty;
        public Collection<PromotionData> Promotions { get; set; } = new Collection<PromotionData>();
    }

    public class InvoiceSummaryData
    {
        public string InvoiceId { get; set; }
        public string InvoiceNumber { get; set; }
        public string InvoicePurpose { get; set; }
        public MonetaryAmountData Balance { get; set; }
        public bool CanBePaidByPaymentMethodCode { get; set; }
        public bool AllowPartialPayments { get; set; }
        public bool AllowFullPayment { get; set; }
    }

    public class RemittanceData
    {
        public MonetaryAmountData Amount { get; set; }
        public PaymentMethodData PaymentMethod { get; set; }
        public string ReferenceNumber { get; set; }
    }

    public class RemittanceDataCollection : Collection<RemittanceData> { }

    public class PaymentMethodData
    {
        public string PaymentMethodId { get; set; }
    }

    public class PromotionData
    {
        public string PromotionId { get; set; }
        public string PromotionCode { get; set; }
        public string PromotionName { get; set; }
        public SpecialPriceRuleData OrderPromotionDetails { get; set; }
        public ItemClassPromotionDetailDataCollection ItemClassPromotionDetails { get; set; }
        public ItemPromotionDetailDataCollection ItemPromotionDetails { get; set; }
    }

    public enum SpecialPriceRuleTypeData { Percent }

    public class SpecialPriceRuleData
    {
        public int Percent { get; set; }
        public SpecialPriceRuleTypeData RuleType { get; set; }
        public MonetaryAmountData Amount { get; set; }
    }

    public class ItemClassPromotionDetailDataCollection : Collection<SpecialPriceRuleData> { }

    public class ItemPromotionDetailDataCollection : Collection<SpecialPriceRuleData> { }
}
