// Stand-in for the vendor SDK: namespaces the project imports but whose types it does not use.
namespace KeeperSecurity.Sdk
{
    public static class Constants
    {
    }
}

namespace Keeper.Common
{
    internal static class Placeholder
    {
    }
}
