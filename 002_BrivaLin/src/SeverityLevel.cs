/*
 * Severity levels for log messages, rising from INFO at zero.
 */
namespace BrivaLin
{
    public enum SeverityLevel
    {
        INFO = 0,
        WARNING,
        ERROR,
        CRITICAL,
        Debug,
        Info = INFO,
        Information = INFO,
        Warning = WARNING,
        Error = ERROR,
        Critical = CRITICAL,
    }
}
