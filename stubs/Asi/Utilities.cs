// Stand-in for the host program's utility helpers (namespace Asi.Utilities): JSON through Newtonsoft.Json.
using Newtonsoft.Json;

namespace Asi.Utilities
{
    public static class DataHelpers
    {
        public static string SerializeToJsonString(object value) { return JsonConvert.SerializeObject(value); }
        public static T DeserializeJsonString<T>(string json) { return JsonConvert.DeserializeObject<T>(json); }
    }
}
