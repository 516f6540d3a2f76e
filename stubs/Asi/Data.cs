// Stand-in for the host program's data layer (namespace Asi.Data).
using System;

namespace Asi.Data
{
    public class DataParameter
    {
        public string ParameterName { get; set; }
        public object Value { get; set; }
    }

    /// <summary>The connection business operations run through (nothing to open here).</summary>
    public class DataServer : IDisposable
    {
        public void Dispose() { }
    }
}
