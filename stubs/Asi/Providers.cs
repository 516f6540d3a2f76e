// Stand-in for the host program's providers (namespace Asi.Providers).
namespace Asi.Providers
{
    public enum LogonResultCodes { Success, InvalidCredentials }
}
