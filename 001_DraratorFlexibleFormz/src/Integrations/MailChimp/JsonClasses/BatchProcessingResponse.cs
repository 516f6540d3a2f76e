/*
 * Data shapes for a batch status reply: its id and status, counts of total, finished and errored
 * operations, two optional times, the results URL, and link records giving rel, href, method and
 * schemas.
 */
using System;

namespace Drarator.FlexibleFormz.Integrations.MailChimp.JsonClasses
{
    public class _Links
    {
        public string rel { get; set; }
        public string href { get; set; }
        public string method { get; set; }
        public string targetSchema { get; set; }
        public string schema { get; set; }
    }

    public class BatchProcessingResponse
    {
        public string id { get; set; }
        public string status { get; set; }
        public int total_operations { get; set; }
        public int finished_operations { get; set; }
        public int errored_operations { get; set; }
        /// <summary>
        /// Nullable, so an unset time stays null instead of taking DateTime.MinValue.
        /// </summary>
        public DateTime? submitted_at { get; set; }
        public DateTime? completed_at { get; set; }
        public string response_body_url { get; set; }
        public _Links[] _links { get; set; }
    }
}
