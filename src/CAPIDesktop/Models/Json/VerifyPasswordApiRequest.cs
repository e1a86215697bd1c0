/*
 * Request with action verify_password; the password comes from the base class.
 */
namespace CAPIDesktop.Models.Json
{
    public class VerifyPasswordApiRequest : ApiRequest
    {
        public override string Action { get; } = "verify_password";
    }
}
