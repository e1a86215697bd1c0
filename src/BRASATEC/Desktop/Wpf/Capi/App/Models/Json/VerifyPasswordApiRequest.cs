/*
 * Request with the action "verify_password" that sends only the base fields; its Password is
 * omitted when null.
 */
namespace BRASATEC.Desktop.Wpf.Capi.App.Models.Json
{
    using Newtonsoft.Json;
    using System.Diagnostics.CodeAnalysis;

    [ExcludeFromCodeCoverage]
    internal class VerifyPasswordApiRequest : ApiRequest
    {
        public override string Action { get; } = "verify_password";
    }
}
