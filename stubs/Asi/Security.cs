// Stand-in for the host program's security principal (namespace Asi.Security).
namespace Asi.Security
{
    public static class AppPrincipal
    {
        /// <summary>The request's principal as text: its name.</summary>
        public static string SerializeAppPrincipal() { return AppContext.CurrentPrincipal?.Identity?.Name ?? string.Empty; }
    }
}
