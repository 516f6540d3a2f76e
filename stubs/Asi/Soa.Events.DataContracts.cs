// Stand-in for the host program's event data contracts (Asi.Soa.Events.DataContracts).
using Asi.Soa.Commerce.DataContracts;

namespace Asi.Soa.Events.DataContracts
{
    public class EventSummaryData
    {
        public string EventId { get; set; }
    }

    public class EventOrderLineData : OrderLineData
    {
        public EventSummaryData Event { get; set; }
    }
}
