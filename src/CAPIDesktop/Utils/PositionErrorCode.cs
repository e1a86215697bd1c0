namespace CAPIDesktop.Utils
{
    /// <summary>
    /// Represents position error code.
    /// </summary>
    public enum PositionErrorCode
    {
        // ReSharper disable InconsistentNaming

        PermissionDenied = 1,
        /// <summary>
        /// Numbering starts at 1 and is kept explicit so codes stay stable across the JavaScript
        /// boundary.
        /// </summary>
        PositionUnavailable = 2,
        /// <summary>
        /// Position lookup did not finish within the allowed timeout.
        /// </summary>
        Timeout = 3,

        // ReSharper restore InconsistentNaming
    }
}
