// Stands in for Microsoft.Owin.PathString: the request path.
namespace Microsoft.Owin
{
    public struct PathString
    {
        internal PathString(string value)
        {
            Value = value;
        }

        public string Value { get; }

        public bool HasValue => !string.IsNullOrEmpty(Value);
    }
}
