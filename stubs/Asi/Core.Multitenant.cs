// Stand-in for the host program's tenant (namespace Asi.Core.Multitenant).
namespace Asi.Core.Multitenant
{
    public interface ITenant { }

    /// <summary>The one tenant of the stand-in host.</summary>
    public class Tenant : ITenant { }
}
