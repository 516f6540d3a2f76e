// Stand-in for the host program's commerce data contracts (Asi.Soa.Commerce.DataContracts).
using System.Collections.ObjectModel;
using Asi.Soa.Core.DataContracts;

namespace Asi.Soa.Commerce.DataContracts
{
    public class ItemSummaryData
    {
        public string ItemCode { get; set; }
    }

    public class OrderLineData
    {
        public ItemSummaryData Item { get; set; }
        public MonetaryAmountData? UnitPrice { get; set; }
        public QuantityData? QuantityOrdered { get; set; }
        public OrderLineDataCollection ChildOrderLines { get; set; }
    }

    public class OrderLineDataCollection : Collection<OrderLineData> { }
}
