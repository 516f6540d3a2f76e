// Stand-in for the host program's system configuration business objects (namespace Asi.iBO.SystemConfig).
namespace Asi.iBO.SystemConfig
{
    /// <summary>The host's reference data, opened on a connection string (the callers make it, never read it).</summary>
    public class CReferenceData
    {
        public CReferenceData(string connectionString) { }
    }
}
