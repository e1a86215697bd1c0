using System;
using System.Runtime.Serialization;
using System.Security.Permissions;
using System.Text;

namespace CAPIDesktop.Utils.Cryptography
{
    /// <summary>
    /// Exception class representing BER-TLV Decode Error
    /// This class provides property storing the position of decode stream.
    /// </summary>
    [Serializable]
    public sealed class BerDecodeException : Exception, ISerializable
    {
        /// <summary>
        /// Stays 0 when a constructor without a position is used, so a Position of 0 does not tell
        /// "start of stream" apart from "no position given".
        /// </summary>
        private int m_position;

        /// <summary>
        /// Gets a Position value indicating where the decode error occurs.
        /// </summary>
        public int Position
        {
            get
            {
                return this.m_position;
            }
        }

        /// <summary>
        /// Gets a error message and position.
        /// </summary>
        public override string Message
        {
            get
            {
                StringBuilder buff = new StringBuilder(base.Message);
                // The position is always appended, even when none was supplied, and the text ends
                // with a line break, which callers joining messages will carry along.
                buff.AppendFormat(" (Position {0}){1}", this.m_position, Environment.NewLine);
                return buff.ToString();
            }
        }

        /// <summary>
        /// Initialize an instance of the <see cref="BerDecodeException"/> class.
        /// </summary>
        public BerDecodeException()
            : base()
        {
        }

        /// <summary>
        /// Initialize an instance of the <see cref="BerDecodeException"/> class with a specified error message.
        /// </summary>
        /// <param name="message">The error message that explains the reason for the exception.</param>
        public BerDecodeException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Initialize an instance of the <see cref="BerDecodeException"/> class with a specified error message
        /// and a reference to the inner exception that is the cause of this exception.
        /// </summary>
        /// <param name="message">The error message that explains the reason for the exception.</param>
        /// <param name="ex">The Exception instance that caused the current exception.</param>
        public BerDecodeException(string message, Exception ex)
            : base(message, ex)
        {
        }

        /// <summary>
        /// Initialize an instance of the <see cref="BerDecodeException"/> class with a specified error message
        /// and position where the decode exception occured.
        /// </summary>
        /// <param name="message">The error message that explains the reason for the exception.</param>
        /// <param name="position">The position where the exception was thrown.</param>
        public BerDecodeException(string message, int position)
            : base(message)
        {
            this.m_position = position;
        }

        /// <summary>
        /// Initialize an instance of the <see cref="BerDecodeException"/> class with a specified error message, position where the decode exception occured
        /// and a reference to the inner exception that is the cause of this exception.
        /// </summary>
        /// <param name="message">The error message that explains the reason for the exception.</param>
        /// <param name="position">The position where the exception was thrown.</param>
        /// <param name="ex">The Exception instance that caused the current exception.</param>
        public BerDecodeException(string message, int position, Exception ex)
            : base(message, ex)
        {
            this.m_position = position;
        }

#region ISerializable
        /// <summary>
        /// Initialize an instance of the <see cref="BerDecodeException"/> class from a specified SerializationInfo and 
        /// StreamingContext instance.
        /// </summary>
        /// <param name="info">Contain the object property that are needed to serialize the object.</param>
        /// <param name="context">Describe the source of the serialized stream specified with the SerializationInfo object.</param>
        private BerDecodeException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // The key must match the one written in GetObjectData; if the entry is absent,
            // GetInt32 throws a SerializationException and deserialization fails.
            this.m_position = info.GetInt32("Position");
        }

        /// <summary>
        /// Populate specified SerializationInfo instance with the data needed to serialize the current BerDecodeException instance.
        /// </summary>
        /// <param name="info">The SerializationInfo instance to populare with data.</param>
        /// <param name="context">the destination (see StreamingContext) for this serialization</param>
        /// <exception cref="ArgumentNullException">The info parameter is a null reference.</exception>
        [SecurityPermission(SecurityAction.Demand, SerializationFormatter=true)]
        public override void  GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // The base call runs first so the message, inner exception and stack trace are stored
            // alongside Position; it throws ArgumentNullException when info is null.
            base.GetObjectData(info, context);
            // Read back under the same key by the private deserialization constructor; renaming
            // one side breaks round-tripping.
            info.AddValue("Position", this.m_position);
        }
#endregion
    }
}
