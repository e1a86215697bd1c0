/*
 * Runs Perl survey scripts as CGI programs for the local web server. A request path is mapped
 * under the projects directory and checked, then passed to perl.exe with a CGI environment built
 * from the request. GET and POST share one flow through ConfigureEnvironment,
 * ConfigureProcessStartInfo and BootstrapProcess, and POST also pipes the request body to the
 * script's standard input. Standard output and error are collected asynchronously into strings,
 * and ProcessOutput then splits the output into response headers and a body. The survey Perl files
 * version decides whether paths are re-encoded before Perl sees them.
 */
using Microsoft.Owin;
using Serilog;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Linq;
using System.Text;
using BRASATEC.Desktop.Wpf.Capi.App.Extensions;
using BRASATEC.Desktop.Wpf.Capi.App.Interfaces;
using BRASATEC.Desktop.Wpf.Capi.App.Utils;

namespace BRASATEC.Desktop.Wpf.Capi.App.Cgi
{
    [ExcludeFromCodeCoverage]
    class PerlCgiMiddleware : OwinMiddleware
    {
        // Survey Perl files at or above this version receive their paths encoded for Perl.
        private static readonly Version _minimumVersionToEncodeStrings = new Version("9.1.2");

        private readonly IContext _capiContext;
        private readonly IStudyDal _studyDal;
        /// <summary>
        /// Root that every requested script must resolve inside. It is stored with forward slashes,
        /// and the script paths later combined with it use the same form.
        /// </summary>
        private readonly string _baseProjectFilesPath;
        private readonly string _libraryPath;
        /// <summary>
        /// Keeps the platform separators because it is only used, wrapped in quotes, as the file
        /// name of the started process.
        /// </summary>
        private readonly string _perlExePath;

        public PerlCgiMiddleware(
            OwinMiddleware next,
            IContext capiContext,
            IStudyDal studyDal)
            : base(next)
        {
            _capiContext = capiContext;
            _studyDal = studyDal;
            // These paths are computed once per middleware instance. For example, a FilesDirectory
            // of C:\Data gives C:/Data/projects.
            _baseProjectFilesPath = Path.Combine(capiContext.PathsProvider.FilesDirectory, "projects").Replace('\\', '/');
            _libraryPath = Path.Combine(capiContext.PathsProvider.PerlDirectory, "lib").Replace('\\', '/');
            _perlExePath = Path.Combine(capiContext.PathsProvider.PerlDirectory, "bin", "perl.exe");
        }

        public override async Task Invoke(IOwinContext context)
        {
            // Example: a request for /proj1/survey.pl gives proj1/survey.pl, and with the root
            // above it becomes C:/Data/projects/proj1/survey.pl.
            var filePath = context.Request.Path.Value.TrimStart('/');
            var localFilePath = Path.Combine(_baseProjectFilesPath, filePath).Replace('\\', '/');

            // Only existing files inside the projects directory are run. Anything else gets a 404
            // before Perl starts.
            if (!Path.GetFullPath(localFilePath).StartsWith(Path.GetFullPath(_baseProjectFilesPath + "/"), StringComparison.OrdinalIgnoreCase) || !File.Exists(localFilePath))
            {
                // GetFullPath resolves '..' segments, so /../secret.pl ends up outside the root
                // and lands here. The '/' added to the root stops a sibling folder such as
                // projects2 from passing the prefix test, and the case-insensitive compare matches
                // how Windows paths behave.
                context.Response.StatusCode = (int) System.Net.HttpStatusCode.NotFound;
                return;
            }

            // Only GET and POST start Perl; any other method gets 400.
            if (context.Request.Method == "GET")
            {
                // Handle a typical perl GET route
                await HandleGetRequest(context, localFilePath);
            }
            else if (context.Request.Method == "POST")
            {
                // Handle a typical perl POST route
                await HandlePostRequest(context, localFilePath);
            }
            else
            {
                context.Response.StatusCode = 400;
            }
        }

        private async Task HandleGetRequest(IOwinContext context, string localFilePath)
        {
            // The running study's version is preferred. With no study running, the version comes
            // from StudyUtils for the script path, and it then decides path encoding in
            // ConfigureEnvironment.
            var runningPerlVersion = _capiContext.RunningStudy?.SurveyPerlFilesVersion ?? await StudyUtils.GetSurveyPerlFilesVersion(localFilePath);
            var environment = ConfigureEnvironment(context, runningPerlVersion, localFilePath);

            try
            {
                // Needed for when Perl script has embedded spaces in the path
                var executeableLocation = '"' + _perlExePath + '"';
                var info = ConfigureProcessStartInfo(executeableLocation, localFilePath, environment);
                var (process, awaitableStandardOutput, awaitableStandardError) = BootstrapProcess(info);
                
                using (process)
                {
                    // Waits until both output streams reach end of stream, then writes the headers
                    // and body to the response.
                    await ProcessOutput(awaitableStandardOutput, awaitableStandardError, context);
                    return;
                }
            }
            catch (Exception e)
            {
                // The error is logged with the URL and the full environment, then rethrown so the
                // failure still reaches the rest of the pipeline.
                CapiTrace.WriteError(e, $"GET Request: {context.Request.Uri}\nPerl Environment: {environment.Join()}");
                throw;
            }
        }

        private async Task HandlePostRequest(IOwinContext context, string localFilePath)
        {
            // CONTENT_LENGTH for the script is copied from this header text as-is, so Perl is told
            // the header value, not the number of bytes actually read.
            var contentLengthHeader = context.Request.Headers["Content-Length"];

            // A missing, non-numeric or zero Content-Length ends in 400 before any version lookup
            // or process start.
            if (string.IsNullOrEmpty(contentLengthHeader))
            {
                context.Response.StatusCode = 400;
                return;
            }

            if (!long.TryParse(contentLengthHeader, out var contentLength))
            {
                context.Response.StatusCode = 400;
                return;
            }

            if (contentLength == 0)
            {
                context.Response.StatusCode = 400;
                return;
            }

            var runningPerlVersion = _capiContext.RunningStudy?.SurveyPerlFilesVersion ?? await StudyUtils.GetSurveyPerlFilesVersion(localFilePath);
            var environment = ConfigureEnvironment(context, runningPerlVersion, localFilePath);
            // Declared outside the try so the error log can show the body, or that it had not been
            // read yet.
            string postBody = null;

            try
            {
                // Needed for when Perl script has embedded spaces in the path
                var executeableLocation = '"' + _perlExePath + '"';

                var info = ConfigureProcessStartInfo(executeableLocation, localFilePath, environment);
                // These two variables are added after ConfigureProcessStartInfo has copied the
                // common environment. The content type is always the form-urlencoded constant,
                // whatever the request sent.
                info.Environment["CONTENT_LENGTH"] = contentLengthHeader;
                info.Environment["CONTENT_TYPE"] = UtilConstants.FormUrlEncodedContentType;

                var (process, awaitableStandardOutput, awaitableStandardError) = BootstrapProcess(info);

                using (process)
                {
                    // The whole body is read into memory before anything is written to the script.
                    postBody = await new StreamReader(context.Request.Body).ReadToEndAsync();

                    await process.StandardInput.WriteAsync(postBody);
                    // Closing standard input gives the script end of file, so a script that reads
                    // its input until EOF can finish before the output is awaited.
                    process.StandardInput.Close();

                    await ProcessOutput(awaitableStandardOutput, awaitableStandardError, context);
                    return;
                }
            }
            catch (Exception e)
            {
                CapiTrace.WriteError(e, $"POST Request: {context.Request.Uri}\nPOST Body: {postBody ?? "Not read yet when exception occurred."}\nPerl Environment: {environment.Join()}");
                throw;
            }
        }

        private (Process, Task<string>, Task<string>) BootstrapProcess(ProcessStartInfo info)
        {
            // The output and error handlers are attached before Start so no early line is missed;
            // BeginOutputReadLine and BeginErrorReadLine can only be called after Start.
            var process = new Process { StartInfo = info };
            var awaitableStandardOutput = ConfigureStandardOutputAsync(process);
            var awaitableStandardError = ConfigureStandardErrorAsync(process);

            process.Start();

            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            return (process, awaitableStandardOutput, awaitableStandardError);
        }

        private async Task ProcessOutput(Task<string> awaitableStandardOutput, Task<string> awaitableStandardError, IOwinContext context)
        {
            // The event handlers drain both streams at the same time, so awaiting output first
            // does not leave the error stream blocked.
            var standardOutput = await awaitableStandardOutput;
            var standardError = await awaitableStandardError;

            if (!string.IsNullOrEmpty(standardError))
            {
                CapiTrace.WriteError("PerlCgiMiddleware Perl Standard Error Stream: " + standardError);
            }

            // AppendLine in the output handler ends each line with the platform newline, which on
            // Windows is the \r\n split on here.
            var outputLines = standardOutput.Split(new string[] { "\r\n" }, StringSplitOptions.None);
            // blankLines counts consecutive blank lines and resets on each header line. index
            // counts the lines consumed, so the body starts at outputLines[index].
            int blankLines = 0;
            int index = 0;
            // Write headers
            foreach (var header in outputLines)
            {
                if (blankLines > 1)
                {
                    // When 2 blank lines are found - this signifies the end of the headers and the start of the body content.
                    break;
                }
                // Example: the lines "Content-Type: text/html", blank, blank, "<p>Hi</p>" leave
                // index at 1 after the header and at 2 and 3 after the blanks. The fourth line
                // then breaks the loop with index 3, so the body is <p>Hi</p>.
                index++;

                if (String.IsNullOrWhiteSpace(header))
                {
                    blankLines++;
                }
                else
                {
                    blankLines = 0;
                    // Splitting only at the first ": " keeps any later colons inside the value. A
                    // repeated header name overwrites the earlier value.
                    var headerValues = header.Split(new string[] { ": " }, 2, StringSplitOptions.None);
                    context.Response.Headers[headerValues[0]] = headerValues[1];
                }
            }
            // Trim drops leading and trailing whitespace, including the newline that the last
            // AppendLine added.
            var body = string.Join("\r\n", outputLines.Skip(index)).Trim();
            // The status is set to 200 whenever output is processed, whatever headers the script
            // printed.
            context.Response.StatusCode = 200;
            await context.Response.WriteAsync(body);
        }

        private IDictionary<string, string> ConfigureEnvironment(IOwinContext context, Version runningPerlVersion, string localFilePath)
        {
            // Fixed CGI/1.1 values plus values taken from the request. REMOTE_ADDR is always
            // loopback, and the path variables are added below.
            var environment = new Dictionary<string, string>
            {
                { "GATEWAY_INTERFACE", "CGI/1.1" },
                { "SERVER_NAME", "CAPI-Windows-" + _capiContext.AppVersion },
                { "SERVER_SOFTWARE", "CAPI-Windows-" + _capiContext.AppVersion },
                { "SERVER_PROTOCOL", "HTTP/1.1" },
                { "REMOTE_ADDR", "127.0.0.1" },
                { "HTTP_USER_AGENT", context.Request.Headers["User-Agent"] },
                { "REQUEST_METHOD", context.Request.Method },
                { "REQUEST_URI", context.Request.Path.Value },
                { "SCRIPT_NAME", context.Request.Path.Value },
                {
                    "BRASATEC_NO_PATH_CHECK",
                    "1"
                },
            };

            // Becomes PERL5LIB and PERLLIB, so modules stored next to the script can be loaded.
            var parentDirectory = Directory.GetParent(localFilePath).ToString().Replace("\\", "/");

            string pathInfo;
            string pathTranslated;
            string libraryPath;

            // For example, version 9.1.2 or later takes the encoded branch, while 9.1.1 uses plain
            // paths without the BRASATEC_UTF16 flag.
            if (runningPerlVersion >= _minimumVersionToEncodeStrings)
            {
                pathInfo = EncodeForPerl(_baseProjectFilesPath);
                pathTranslated = EncodeForPerl(localFilePath);
                libraryPath = EncodeForPerl(_libraryPath);

                // To ensure Perl.exe can detect the library, these paths need to be encoded as well.
                parentDirectory = EncodeForPerl(parentDirectory);
                environment["BRASATEC_UTF16"] = "1";
            }
            else
            {
                pathInfo = _baseProjectFilesPath;
                pathTranslated = localFilePath;
                libraryPath = _libraryPath;
            }

            // PATH_INFO and DOCUMENT_ROOT both get the projects root, and PATH_TRANSLATED and
            // SCRIPT_FILENAME both get the script path, each in the form chosen above.
            environment["PATH_INFO"] = pathInfo;
            environment["DOCUMENT_ROOT"] = pathInfo;
            environment["PATH_TRANSLATED"] = pathTranslated;
            environment["SCRIPT_FILENAME"] = pathTranslated;
            environment["LD_LIBRARY_PATH"] = libraryPath;

            // According to perlrun doc, PERL5Lib is (first) priority then PERLLIB
            environment["PERL5LIB"] = parentDirectory;
            environment["PERLLIB"] = parentDirectory;

            // Uri.Query includes the leading '?', which Substring(1) drops, so ?a=1&b=2 becomes
            // a=1&b=2. Without a query string, QUERY_STRING is not set at all.
            if (context.Request.Uri.Query.Length > 0)
            {
                environment["QUERY_STRING"] = context.Request.Uri.Query.Substring(1);
            }

            return environment;
        }

        /// <summary>
        /// Example: an ASCII-only path comes back unchanged, while é, which is two bytes in UTF-8,
        /// becomes two characters under a single-byte default code page.
        /// </summary>
        private string EncodeForPerl(string value)
        {
            // Take the UTF-8 bytes of the value and read them back with the system's default code page,
            // so Perl.exe receives the raw UTF-8 bytes.
            return Encoding.Default.GetString(Encoding.UTF8.GetBytes(value));
        }

        private ProcessStartInfo ConfigureProcessStartInfo(string processPath, string perlFileToExecute, IDictionary<string, string> environment)
        {
            // Only the file name is passed to perl.exe. It resolves because the working directory
            // is set to the script's own directory below.
            var fileInfo = new FileInfo(perlFileToExecute);

            // Set perl script as argument to perl.exe
            var info = new ProcessStartInfo(processPath, fileInfo.Name);

            foreach (var envVar in environment)
            {
                // The indexer adds a variable or replaces an inherited one of the same name
                // without throwing.
                info.EnvironmentVariables[envVar.Key] = envVar.Value;
            }

            info.CreateNoWindow = true;
            // UseShellExecute must be false for stream redirection and for the custom environment
            // to take effect.
            info.UseShellExecute = false;
            info.RedirectStandardError = true;
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            // Both streams are decoded as UTF-8 to match what the script writes.
            info.StandardOutputEncoding = Encoding.UTF8;
            info.StandardErrorEncoding = Encoding.UTF8;

            // Set working directory. This is needed for perl to find our perl modules.
            info.WorkingDirectory = fileInfo.DirectoryName;

            return info;
        }

        private Task<string> ConfigureStandardOutputAsync(Process process)
        {
            // Completes once, when the event with null Data signals end of standard output, with
            // every line gathered by AppendLine.
            TaskCompletionSource<string> standardOutputTask = new TaskCompletionSource<string>();
            process.EnableRaisingEvents = true;

            var standardOutputBuilder = new StringBuilder();
            process.OutputDataReceived += (sender, args) =>
            {
                if (args.Data != null)
                {
                    standardOutputBuilder.AppendLine(args.Data);
                }
                else
                {
                    var output = standardOutputBuilder.ToString();
                    standardOutputTask.SetResult(output);
                }
            };

            return standardOutputTask.Task;
        }

        private Task<string> ConfigureStandardErrorAsync(Process process)
        {
            // Same pattern as ConfigureStandardOutputAsync, with its own builder, applied to the
            // error stream.
            TaskCompletionSource<string> standardErrorTask = new TaskCompletionSource<string>();
            process.EnableRaisingEvents = true;

            var standardErrorBuilder = new StringBuilder();
            process.ErrorDataReceived += (sender, args) =>
            {
                if (args.Data != null)
                {
                    standardErrorBuilder.AppendLine(args.Data);
                }
                else
                {
                    var error = standardErrorBuilder.ToString();
                    standardErrorTask.SetResult(error);
                }
            };

            return standardErrorTask.Task;
        }
    }
}
