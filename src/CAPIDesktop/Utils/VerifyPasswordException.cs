/*
 * Signals a successful server response whose action asks for password verification, and
 * PostApiCall rethrows it at once instead of retrying. It carries nothing beyond the standard
 * exception constructors.
 */
using System;
using System.Runtime.Serialization;

namespace CAPIDesktop.Utils
{
    [Serializable]
    internal class VerifyPasswordException: Exception
    {
        public VerifyPasswordException()
        {
        }

        public VerifyPasswordException(string message): base(message)
        {
        }

        public VerifyPasswordException(string message, Exception innerException): base(message, innerException)
        {
        }

        protected VerifyPasswordException(SerializationInfo info, StreamingContext context): base(info, context)
        {
        }
    }
}
