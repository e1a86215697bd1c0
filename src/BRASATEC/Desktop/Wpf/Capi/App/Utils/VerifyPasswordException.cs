using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;

namespace BRASATEC.Desktop.Wpf.Capi.App.Utils
{
    /// <summary>
    /// The password not match.
    /// </summary>
    [Serializable, ExcludeFromCodeCoverage]
    internal class VerifyPasswordException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="VerifyPasswordException" /> class.
        /// </summary>
        public VerifyPasswordException() { }

        /// <summary>
        /// Initializes a new instance of the <see cref="VerifyPasswordException" /> class.
        /// </summary>
        /// <param name="message">The message.</param>
        public VerifyPasswordException(string message) : base(message) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="VerifyPasswordException" /> class.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="innerException">The inner exception.</param>
        public VerifyPasswordException(string message, Exception innerException) : base(message, innerException) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="VerifyPasswordException" /> class.
        /// </summary>
        /// <param name="info">The info.</param>
        /// <param name="context">The context.</param>
        protected VerifyPasswordException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
