/*
 * Data shapes for a batch request: an array of operations, each with an HTTP method, a path, an
 * operation id, an empty params object and a string body.
 */
namespace Drarator.FlexibleFormz.Integrations.MailChimp.JsonClasses
{
    public class Params
    {
    }

    public class Operation
    {
        public string method { get; set; }
        public string path { get; set; }
        public string operation_id { get; set; }
        public Params _params { get; set; }
        public string body { get; set; }
    }

    public class BatchProcessingRequest
    {
        public Operation[] operations { get; set; }
    }
}
