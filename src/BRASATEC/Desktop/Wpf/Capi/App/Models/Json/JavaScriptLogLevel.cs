/*
 * Log levels for JavaScript messages; by default numbering Info is 0, Warning 1 and Error 2.
 */
namespace BRASATEC.Desktop.Wpf.Capi.App.Models.Json
{
    enum JavaScriptLogLevel
    {
        Info,
        Warning,
        Error
    }
}
