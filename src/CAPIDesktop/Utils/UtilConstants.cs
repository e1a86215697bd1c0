/*
 * Shared constants for the HTTP layer and related file handling: retry count and delay, download
 * timeout, content types compared with response media types, custom header names and file name
 * suffixes.
 */
using System;

namespace CAPIDesktop.Utils
{
    internal class UtilConstants
    {
        /// <summary>
        /// Counts total attempts, not retries after the first. With the 500 ms delay, five attempts
        /// include four pauses.
        /// </summary>
        public const int MaxWebRequestAttempts = 5;
        public static readonly TimeSpan WebDownloadTimeout = TimeSpan.FromHours(1);
        public static readonly TimeSpan DelayBetweenWebRequestRetries = TimeSpan.FromMilliseconds(500);
        public const int CapiApiVersion = 3;
        public const string CapiPerlFile = "capi.pl";
        public const string JsonContentType = "application/json";
        public const string JsonContentTypeUtf8 = "application/json; charset=utf-8";
        public const string OctetStreamContentType = "application/octet-stream";
        public const string FormUrlEncodedContentType = "application/x-www-form-urlencoded";
        public const string ChecksumHeader = "X-Checksum";
        public const string SizeHeader = "X-Size";
        public const string ConfigFileSuffix = "_config.cgi";
        public const string AccessFileSuffix = "_access.cgi";
        public const string SQLiteFileSuffix = ".sqlite";
        public const string QstFileSuffix = "qst.cgi";
        public const string ErrorLogfileSuffix = "error_log.cgi";
    }
}
