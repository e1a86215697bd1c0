/*
 * Exception for location lookups that carries a PositionErrorCode, such as the Timeout or
 * PositionUnavailable codes that GeoLocationProvider raises, together with the message and an
 * optional inner exception.
 */
using System;
using System.Runtime.Serialization;

namespace CAPIDesktop.Utils
{
    [Serializable]
    public class GeoLocationException : Exception
    {
        /// <summary>
        /// Lets callers tell a timeout from disabled location services without parsing the message.
        /// </summary>
        public PositionErrorCode PositionErrorCode { get; }

        public GeoLocationException(PositionErrorCode positionErrorCode, string message) : base(message)
        {
            PositionErrorCode = positionErrorCode;
        }

        public GeoLocationException(PositionErrorCode positionErrorCode, string message,
            Exception inner) : base(message, inner)
        {
            PositionErrorCode = positionErrorCode;
        }

        protected GeoLocationException(SerializationInfo info, StreamingContext context) :
            base(info, context)
        { }
    }
}
