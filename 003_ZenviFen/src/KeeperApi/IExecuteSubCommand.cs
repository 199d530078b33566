/*
 * Declares a contract whose implementers expose one read-only Command string.
 */
namespace ZenviFen.KeeperApi
{
    public interface IExecuteSubCommand
    {
        string Command { get; }
    }
}
