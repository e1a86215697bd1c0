/*
 * Log severities in ascending order: Info 0, Warning 1, Error 2.
 */
namespace CAPIDesktop.Models.Json
{
    public enum JavaScriptLogLevel
    {
        Info = 0,
        Warning,
        Error
    }
}
