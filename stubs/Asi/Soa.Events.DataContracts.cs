// Stand-in for the host program's event data contracts (namespace Asi.Soa.Events.DataContracts).
using System.Collections.ObjectModel;
using Asi.Soa.Commerce.DataContracts;

namespace Asi.Soa.Events.DataContracts
{
    public class EventData
    {
        public string EventId { get; set; }
        public Collection<EventFunctionData> RegistrationOptions { get; set; } = new Collection<EventFunctionData>();
    }

    public class EventFunctionData
    {
        public string EventFunctionId { get; set; }
    }

    public class EventSummaryData
    {
        public string EventId { get; set; }
    }

    public class EventOrderLineData : OrderLineData
    {
        public EventSummaryData Event { get; set; }
        public string RegistrantPartyId { get; set; }
    }

    /// <summary>A line for one function (registration option or program item) of an event.</summary>
    public class EventFunctionOrderLineData : EventOrderLineData
    {
        public string EventFunctionId { get; set; }
    }
}
