/*
 * Log severities with explicit values rising from DEBUG 0 to ERROR 3.
 */
namespace NexusDispatch.Util
{
    public enum LoggingLevel
    {
        DEBUG = 0,
        INFO = 1,
        WARNING = 2,
        ERROR = 3
    }
}
