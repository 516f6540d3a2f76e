// Stand-in for Microsoft.Web.Administration (IIS's server manager): there is no IIS here, so the
// server has no application pools.
using System;
using System.Collections.Generic;

namespace Microsoft.Web.Administration
{
    public class ServerManager : IDisposable
    {
        public IEnumerable<ApplicationPool> ApplicationPools => new ApplicationPool[0];
        public void Dispose() { }
    }

    public class ApplicationPool
    {
        public string Name { get; set; }
        public void Recycle() { }
    }
}
