using System;

namespace Drarator.FlexibleFormz.Integrations.GoCardlessZ.JsonClasses
{
    /// <summary>
    /// This mirrors the subscription returned after cancelling it.
    /// </summary>
    public class CancelSubscriptionsResponse
    {
        public class Rootobject
        {
            public Subscriptions subscriptions { get; set; }
        }

        public class Subscriptions
        {
            public string id { get; set; }
            public DateTime created_at { get; set; }
            public int amount { get; set; }
            public string currency { get; set; }
            public string status { get; set; }
            public string name { get; set; }
            public string start_date { get; set; }
            /// <summary>
            /// These are typed object because they can be null or of varying type after cancelling.
            /// </summary>
            public object end_date { get; set; }
            /// <summary>
            /// interval is an int here, so a JSON null in it would make deserialization throw;
            /// day_of_month is null for subscriptions without one, such as weekly ones.
            /// </summary>
            public int interval { get; set; }
            public string interval_unit { get; set; }
            public int? day_of_month { get; set; }
            public object month { get; set; }
            public object payment_reference { get; set; }
            /// <summary>
            /// This is typed object[] because the list is not bound to a payment shape after
            /// cancelling.
            /// </summary>
            public object[] upcoming_payments { get; set; }
            public Metadata metadata { get; set; }
            public Links links { get; set; }
        }

        public class Metadata
        {
            public string productCode { get; set; }
        }

        public class Links
        {
            public string mandate { get; set; }
        }
    }
}
