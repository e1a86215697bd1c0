/*
 * Holds shared settings for web requests and study files. These are the download timeout, the
 * delay between retries and the attempt limit, the API version, content-type strings, the custom
 * checksum and size header names, and the file-name suffixes for a study's config, access, SQLite,
 * questionnaire and error-log files.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace BRASATEC.Desktop.Wpf.Capi.App.Utils
{
    [ExcludeFromCodeCoverage]
    internal class UtilConstants
    {
        public static readonly TimeSpan WebDownloadTimeout = TimeSpan.FromHours(1);
        public static readonly TimeSpan DelayBetweenWebRequestRetries = TimeSpan.FromMilliseconds(500);
        public const int MaxWebRequestAttempts = 5;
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
