// Stand-in for the host program's data layer (Asi.Data).
namespace Asi.Data
{
    public class DataParameter
    {
        public string ParameterName { get; set; }
        public object Value { get; set; }
    }
}
