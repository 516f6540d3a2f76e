// Stand-in for the host program's logger (namespace Asi, AsiLogger): hands on to log4net.
using log4net;

namespace Asi
{
    public static class AsiLogger
    {
        public static ILog GetLogger(string name) => LogManager.GetLogger(typeof(AsiLogger).Assembly, name);
    }
}
