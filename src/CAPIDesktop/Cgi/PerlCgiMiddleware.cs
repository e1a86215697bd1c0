using CAPIDesktop.Extensions;
using CAPIDesktop.Interfaces;
using CAPIDesktop.Utils;
using Microsoft.Owin;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Capi.Windows.Utils;

namespace CAPIDesktop.Cgi
{
    public class PerlCgiMiddleware : OwinMiddleware
    {
        private readonly IContext _capiContext;
        private readonly IStudyDal _studyDal;
        private readonly string _baseProjectFilesPath;
        private readonly string _libraryPath;
        private readonly string _perlExePath;

        /// <summary>
        /// The minimum version of the Perl.zip from which we'll encode paths to UTF-8 when files are executed
        /// </summary>
        private static readonly Version _minimumVersionToEncodeStrings = new Version("9.1.2");

        /// <summary>
        /// The PerlCgiMiddleware gets injected into the OWIN pipeline and executes the requested Perl CGI files.
        /// </summary>
        /// <param name="next"></param>
        /// <param name="capiContext"></param>
        /// <param name="studyDal"></param>
        public PerlCgiMiddleware(OwinMiddleware next, IContext capiContext, IStudyDal studyDal)
            : base(next)
        {
            this._capiContext = capiContext;
            this._studyDal = studyDal;

            // We have to replace platform specific path separators (i.e. backslashes) because one certain perl library (File::Path) will fail to 
            // create all the directories specified. It's probably the same library the mock survey prod site uses to do the exact same thing.
            // This is unfortunate, because it means we'll have different code paths since dev is on Windows, but prod is on Linux, which uses
            // FORWARD slashes. Also .NET on Windows accepts both directions, so it's a bit crazy.
            this._baseProjectFilesPath = Path.Combine(capiContext.PathsProvider.FilesDirectory, "projects").Replace('\\', '/');
            this._libraryPath = Path.Combine(capiContext.PathsProvider.PerlDirectory, "lib").Replace('\\', '/');
            this._perlExePath = Path.Combine(capiContext.PathsProvider.PerlDirectory, "bin", "perl.exe");
        }

        /// <summary>
        /// Resolves the requested file below the projects directory and runs it for GET and POST requests.
        /// Missing files get a 404, other request methods a 400.
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public override async Task Invoke(IOwinContext context)
        {
            // Respond with 404 if the requested file doesn't exist in the projects directory, or
            // lies outside it.
            string filePath = context.Request.Path.Value.TrimStart('/');
            var localFilePath = Path.Combine(_baseProjectFilesPath, filePath).Replace('\\', '/');
            if (!Path.GetFullPath(localFilePath).StartsWith(Path.GetFullPath(_baseProjectFilesPath + "/"), StringComparison.OrdinalIgnoreCase) || !File.Exists(localFilePath))
            {
                context.Response.StatusCode = 404;
                return;
            }

            //Handle both GET and POST request methods:
            if (context.Request.Method == "GET")
            {
                await this.HandleGetRequest(context, localFilePath);

            }
            else if (context.Request.Method == "POST")
            {
                await this.HandlePostRequest(context, localFilePath);
            }
            else
            {
                context.Response.StatusCode = 400;
            }
        }

        /// <summary>
        /// Using the specified perl file, launches the embedded perl executable
        /// and redirects the standard output stream back to the OWIN response body.
        /// 
        /// We have to strip the HTTP Headers that are included in the response body, or
        /// else HttpClient won't be able to parse the response correctly.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="localFilePath"></param>
        /// <returns></returns>
        private async Task HandleGetRequest(IOwinContext context, string localFilePath)
        {
            var runningPerlVersion = this._capiContext.RunningStudy?.SurveyPerlFilesVersion ?? await StudyUtils.GetSurveyPerlFilesVersion(localFilePath);
            var environment = ConfigureEnvironment(context, 
                runningPerlVersion, 
                localFilePath);

            try
            {
                var perlPath = "\"" + this._perlExePath + "\"";
                var info = ConfigureProcessStartInfo(perlPath, localFilePath, environment);
                var (process, awaitableStandardOutput, awaitableStandardError) = BootstrapProcess(info);

                using (process)
                {
                    await ProcessOutput(awaitableStandardOutput, awaitableStandardError, context);
                }
            }
            catch (Exception ex)
            {
                CapiTrace.WriteError(ex, $"GET Request: {context.Request.Uri}{Environment.NewLine}Perl Environment: {environment.Join()}");
                throw;
            }
        }        

        /// <summary>
        /// Handles a POST request by reading the OWIN request body and streaming it to the Perl CGI process 
        /// (Note that streaming does require setting the CONTENT_LENGTH and CONTENT_TYPE environment variables). 
        /// </summary>
        /// <param name="context"></param>
        /// <param name="localFilePath"></param>
        /// <returns></returns>
        private async Task HandlePostRequest(IOwinContext context, string localFilePath)
        {
            var contentLengthHeader = context.Request.Headers["Content-Length"];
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
            var environment = ConfigureEnvironment(context,
                runningPerlVersion,
                localFilePath);
           
            string postBody = null;

            try
            {
                // Include quotes around the path to Perl, because it might include spaces...
                var perlPath = "\"" + this._perlExePath + "\"";
                var info = ConfigureProcessStartInfo(perlPath,
                    localFilePath,
                    environment);

                // The CONTENT_LENGTH and CONTENT_TYPE env vars are what allows the perl process to read the POST data on its
                // standard input stream.
                info.Environment["CONTENT_LENGTH"] = contentLengthHeader;
                info.Environment["CONTENT_TYPE"] = UtilConstants.FormUrlEncodedContentType;

                var (process, awaitableStandardOutput, awaitableStandardError) = BootstrapProcess(info);

                using (process)
                {
                    // Read POST body from the request and stream it to the Perl process via it's standard input stream;
                    postBody = await new StreamReader(context.Request.Body).ReadToEndAsync();
                    await process.StandardInput.WriteAsync(postBody);
                    process.StandardInput.Close();

                    await ProcessOutput(awaitableStandardOutput, awaitableStandardError, context);
                }
            }
            catch (Exception ex)
            {
                CapiTrace.WriteError(ex, $"POST Request: {context.Request.Uri}{Environment.NewLine}POST Body: {postBody ?? "Not read yet when exception occurred."}{Environment.NewLine}Perl Environment: {environment.Join()}");
                throw;
            }
        }

        /// <summary>
        /// Launches the Perl Process and listens to stdout/stderr asynchronously
        /// so we don't block the INativeApi
        /// </summary>
        /// <param name="info"></param>
        /// <returns></returns>
        private (Process process, Task<string> awaitableStandardOutput, Task<string> awaitableStandardError) BootstrapProcess(ProcessStartInfo info)
        {
            //Collect the standard output / write to the response body
            Process process = new Process()
            {
                StartInfo = info
            };

            var awaitableStandardOutput = ConfigureStandardOutputAsync(process);
            var awaitableStandardError = ConfigureStandardErrorAsync(process);

            //Start the process:
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            return (process, awaitableStandardOutput, awaitableStandardError);
        }

        /// <summary>
        /// Awaits the standard output and writes to the response body
        /// </summary>
        /// <param name="awaitableStandardOutput"></param>
        /// <param name="awaitableStandardError"></param>
        /// <param name="context"></param>
        /// <returns></returns>
        private async Task ProcessOutput(Task<string>awaitableStandardOutput, Task<string> awaitableStandardError, IOwinContext context)
        {
            //Await the Standard output:
            var standardOutput = await awaitableStandardOutput;

            //Await the Standard Error:
            var standardError = await awaitableStandardError;
            if (!string.IsNullOrEmpty(standardError))
            {
                CapiTrace.WriteError($"PerlCgiMiddleware Perl Standard Error Stream: {standardError}");
            }

            string[] httpParts = standardOutput.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);
            int numBlanks = 0;
            int position = 0;

            //Copy the headers from the Perl standard out into the response
            foreach (var line in httpParts)
            {
                if (numBlanks > (Environment.NewLine == "\n" ? 0 : 1)) // Perl on Linux writes no extra \r, so there one blank line ends the headers.
                {
                    break;
                }
                position++;

                //Count blank lines; more than one in a row ends the headers:
                if (string.IsNullOrWhiteSpace(line))
                {
                    numBlanks++;
                    continue;
                }
                numBlanks = 0;

                var parts = line.Split(new string[] { ": " }, StringSplitOptions.None);
                context.Response.Headers[parts[0]] = parts[1];

            }

            var body = string.Join(Environment.NewLine, httpParts.Skip(position)).Trim();

            context.Response.StatusCode = 200;
            await context.Response.WriteAsync(body);
        }

        /// <summary>
        /// Creates a collection of environment variables required for Perl to resolve
        /// dependencies and to run in CGI mode
        /// </summary>
        /// <param name="context"></param>
        /// <param name="runningPerlVersion"></param>
        /// <param name="localFilePath"></param>
        /// <returns></returns>
        private IDictionary<string, string> ConfigureEnvironment(IOwinContext context, Version runningPerlVersion, string localFilePath)
        {
            var environment = new Dictionary<string, string>()
            {
                { "GATEWAY_INTERFACE", "CGI/1.1" },
                { "SERVER_NAME", $"CAPI-Windows-{_capiContext.AppVersion}" },
                { "SERVER_SOFTWARE", $"CAPI-Windows-{_capiContext.AppVersion}" },
                { "SERVER_PROTOCOL", "HTTP/1.1" },
                { "REMOTE_ADDR", "127.0.0.1" },
                { "HTTP_USER_AGENT", context.Request.Headers["User-Agent"] },
                { "REQUEST_METHOD", context.Request.Method },
                { "REQUEST_URI" , context.Request.Path.Value },
                { "SCRIPT_NAME" , context.Request.Path.Value },
                // We disable Perl server side include (BRASATEC) security path check, which allows
                // us to use full paths to our dependencies instead of relative paths. This is required
                // because we can't pass the "-T" flag to the perl process
                { "BRASATEC_NO_PATH_CHECK", "1" },
            };

            var parentDirectory = Directory.GetParent(localFilePath).ToString().Replace("\\", "/");

            string projectRootDirectory, perlFile, libraryPath;

            //If the Perl library is 9.1.2 or newer, encode characters in file names and paths as UTF-8 for proper
            //  support:
            if (runningPerlVersion >= _minimumVersionToEncodeStrings)
            {
                projectRootDirectory = EncodeForPerl(_baseProjectFilesPath);
                perlFile = EncodeForPerl(localFilePath);
                libraryPath = EncodeForPerl(_libraryPath);
                environment["BRASATEC_UTF16"] = "1";

                parentDirectory = EncodeForPerl(parentDirectory);
            }
            else
            {
                projectRootDirectory = _baseProjectFilesPath;
                perlFile = localFilePath;
                libraryPath = _libraryPath;
            }

            environment["PATH_INFO"] = projectRootDirectory;
            environment["DOCUMENT_ROOT"] = projectRootDirectory;
            environment["PATH_TRANSLATED"] = perlFile;
            environment["SCRIPT_FILENAME"] = perlFile;
            environment["LD_LIBRARY_PATH"] = libraryPath;
            environment["PERL5LIB"] = parentDirectory;
            environment["PERLLIB"] = parentDirectory;

            // pass any query strings on to the CGI process
            if (context.Request.Uri.Query.Length > 0)
            {
                environment["QUERY_STRING"] = context.Request.Uri.Query.Substring(1);
            }            

            return environment;
        }

        private string EncodeForPerl(string value) => Encoding.Default.GetString(Encoding.UTF8.GetBytes(value));

        /// <summary>
        /// Creates the ProcessStartInfo for a sub process we want to make asynchronous calls against
        /// while running the specified executable file.
        /// </summary>
        /// <param name="processPath"></param>
        /// <param name="perlFileToExecute"></param>
        /// <param name="environment"></param>
        /// <returns></returns>
        private ProcessStartInfo ConfigureProcessStartInfo(string processPath, string perlFileToExecute, IDictionary<string,string> environment)
        {
            var fileInfo = new FileInfo(perlFileToExecute);
            var info = new ProcessStartInfo(processPath.Trim('"'), fileInfo.Name);
            foreach (var environmentVariable in environment)
            {
                info.EnvironmentVariables[environmentVariable.Key] = environmentVariable.Value;
            }

            info.CreateNoWindow = true;
            info.UseShellExecute = false;
            info.RedirectStandardError = true;
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            info.StandardOutputEncoding = Encoding.UTF8;
            info.StandardErrorEncoding = Encoding.UTF8;
            info.WorkingDirectory = fileInfo.DirectoryName;

            return info;
        }

        private Task<string> ConfigureStandardOutputAsync(Process process)
        {
            var standardOutputTask = new TaskCompletionSource<string>();

            process.EnableRaisingEvents = true;
            var standardOutputBuilder = new StringBuilder();
            process.OutputDataReceived += (sender, args) => {
                if (args.Data != null)
                {
                    standardOutputBuilder.AppendLine(args.Data);
                } else
                {
                    standardOutputTask.SetResult(standardOutputBuilder.ToString());
                }
            };

            return standardOutputTask.Task;
        }

        private Task<string> ConfigureStandardErrorAsync(Process process)
        {
            var standardErrorTask = new TaskCompletionSource<string>();

            process.EnableRaisingEvents = true;
            var standardErrorBuilder = new StringBuilder();
            process.ErrorDataReceived += (sender, args) => {
                if (args.Data != null)
                {
                    standardErrorBuilder.AppendLine(args.Data);
                } else
                {
                    standardErrorTask.SetResult(standardErrorBuilder.ToString());
                }
            };

            return standardErrorTask.Task;
        }
    }
}
