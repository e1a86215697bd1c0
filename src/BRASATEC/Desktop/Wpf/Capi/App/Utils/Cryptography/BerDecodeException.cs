/*
 * Reports a BER decoding error together with the position in the decoded stream where it happened.
 * The position is added to Message and survives binary serialization under the "Position" key.
 * GetObjectData writes that key and the private constructor reads it back, so both must use the
 * same name.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using System.Text;

namespace BRASATEC.Desktop.Wpf.Capi.App.Utils.Cryptography;

[Serializable]
[ExcludeFromCodeCoverage]
public sealed class BerDecodeException : Exception, ISerializable
{
    #region Properties

    // The position in the decoded stream at which the exception occurred.
    private int _position;
    
    public int Position => _position;

    /// <summary>
    /// Adds the position to the base text. For example, "Bad length" at position 12 reads "Bad
    /// length (Position 12)" followed by a newline.
    /// </summary>
    public override string Message
    {
        get 
        {
            StringBuilder message = new(base.Message);
            message.AppendFormat(" (Position {0}){1}", _position, "\n");
            return message.ToString();
        }
    }
   
    #endregion

    #region Constructors

    /// <summary>
    /// Constructors without a position argument leave _position at 0, so Message then shows
    /// "(Position 0)".
    /// </summary>
    public BerDecodeException()
    {
    }

    public BerDecodeException(string message)
        : base(message)
    {
    }

    public BerDecodeException(string message, Exception ex)
        : base(message, ex)
    {
    }

    public BerDecodeException(string message, int position)
        : base(message)
    {
        _position = position;
    }

    public BerDecodeException(string message, int position, Exception ex)
        : base(message, ex)
    {
        _position = position;
    }
    #endregion

    #region Overloaded Constructors

    /// <summary>
    /// Called by the runtime when deserializing. GetInt32 reads the value GetObjectData stored
    /// under "Position".
    /// </summary>
    private BerDecodeException(SerializationInfo info, StreamingContext context) : base(info, context)
    {
        _position = info.GetInt32("Position");
    }

    [System.Security.Permissions.SecurityPermission(
        System.Security.Permissions.SecurityAction.Demand, SerializationFormatter = true)]
    public override void GetObjectData(SerializationInfo info, StreamingContext context)
    {
        base.GetObjectData(info, context);
        info.AddValue("Position", _position);
    }
    #endregion

}
