/*
 * Severity values for log entries; Undefined lies below None at -1.
 */
namespace ZalbeLio.Logging
{
    public enum LogLevel
    {
        Undefined = -1,
        None = 0,
        Error = 1
    }
}
