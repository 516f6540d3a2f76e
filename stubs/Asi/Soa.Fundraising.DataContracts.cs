// Stand-in for the host program's fundraising data contracts (namespace Asi.Soa.Fundraising.DataContracts).
using Asi.Soa.Commerce.DataContracts;

namespace Asi.Soa.Fundraising.DataContracts
{
    public class GiftOrderLineData : OrderLineData { }

    public class GiftItemData : ItemSummaryData { }
}
