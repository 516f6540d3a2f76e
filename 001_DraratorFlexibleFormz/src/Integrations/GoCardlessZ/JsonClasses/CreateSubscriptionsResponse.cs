/*
 * Shape of the reply to a subscription creation, read under the same subscriptions key the request
 * used; it adds server-set fields such as id, status and created_at, plus the schedule of upcoming
 * payments.
 */
using System;

namespace Drarator.FlexibleFormz.Integrations.GoCardlessZ.JsonClasses
{
    public class CreateSubscriptionsResponse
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
            public string end_date { get; set; }
            /// <summary>
            /// Interval and the other schedule fields are strings here, unlike
            /// CancelSubscriptionsResponse where interval is an int, so a null in them deserializes
            /// without error.
            /// </summary>
            public string interval { get; set; }
            public string interval_unit { get; set; }
            public string day_of_month { get; set; }
            public string month { get; set; }
            public string payment_reference { get; set; }
            public Upcoming_Payments[] upcoming_payments { get; set; }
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

        public class Upcoming_Payments
        {
            /// <summary>
            /// Charge_date stays a string rather than a DateTime, so no date parsing happens when
            /// the reply is read.
            /// </summary>
            public string charge_date { get; set; }
            public int amount { get; set; }
        }
    }
}
