// Stand-in for the host program's cache manager (namespace Asi.Core.Performance).
namespace Asi.Core.Performance
{
    public enum CacheProviderOptions { All }

    /// <summary>The host's own cache: the stand-in host caches nothing, so a flush has nothing to drop.</summary>
    public class CacheManager
    {
        public static CacheManager Instance { get; } = new CacheManager();
        public void Flush() { }
    }
}
