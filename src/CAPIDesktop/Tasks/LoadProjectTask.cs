/*
 * Checks a project link a user entered and, if the server accepts it, saves it as a project. Run
 * first requires a network connection and a link with an http or https prefix. It then turns the
 * link into a normalized URI and checks it against every saved project. Next it asks the server
 * whether a password is needed. Each rejection sends an error through the bridge under CallbackKey
 * and stops the run; otherwise a LoadProjectResult is sent.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CAPIDesktop.Interfaces;
using CAPIDesktop.Models.Domain;
using CAPIDesktop.Models.Json;

namespace CAPIDesktop.Tasks
{
    public class LoadProjectTask : CapiTask
    {
        private readonly IContext context;
        private readonly ICapiDal capiDal;
        private readonly IRestHandler restHandler;
        private readonly IUrlValidator urlValidator;

        public LoadProjectTask(IContext context, ICapiDal capiDal, IRestHandler restHandler, ICapiBridge capiBridge, IUrlValidator urlValidator)
            : base(capiBridge)
        {
            this.context = context;
            this.capiDal = capiDal;
            this.restHandler = restHandler;
            this.urlValidator = urlValidator;

        }

        /// <summary>
        /// Must be set before Run, because its Length is read without a null check.
        /// </summary>
        public string ProjectLink { get; set; }

        protected override async Task Run()
        {
            var hasInternetConnection = this.context.CanConnectToNetwork();
            // A null result and a false result are separate cases, and each gets its own message.
            if (!hasInternetConnection.HasValue)
            {
                // no internet available
                this.capiBridge.SendError(CallbackKey, @"No internet connection is available based on your settings. Please modify your settings and try again.");
                return;
            }
            if (hasInternetConnection == false)
            {
                this.capiBridge.SendError(CallbackKey, @"No internet connection is available. Please connect to the internet and try again.");
                return;
            }

            if (this.ProjectLink.Length == 0 || this.ProjectLink == "http://" || this.ProjectLink == "https://")
            {
                this.capiBridge.SendError(CallbackKey, @"Please enter a complete project link.");
                return;
            }

            if (!this.ProjectLink.StartsWith("https://") && !this.ProjectLink.StartsWith("http://"))
            {
                this.capiBridge.SendError(CallbackKey, @"Project links may only start with http or https.");
                return;
            }

            if (!this.urlValidator.CreateCleanUri(this.ProjectLink, out var validUrl))
            {
                this.capiBridge.SendError(CallbackKey, @"Please enter a valid project link.");
                return;
            }

            var projects = await this.capiDal.GetProjectsAsync().ConfigureAwait(false);
            // Each saved project is checked in turn, and the first non-empty error ends the run,
            // so nothing is saved.
            foreach (var project in projects)
            {
                var error = this.urlValidator.Validate(validUrl, project.LinkUri);
                if (!String.IsNullOrEmpty(error))
                {
                    this.capiBridge.SendError(CallbackKey, error);
                    return;
                }
            }

            // Replaces the user's text with the normalized URI, so the saved project stores that
            // form.
            this.ProjectLink = validUrl.ToString();
            var capiUrl = this.context.GetCapiUrl(validUrl);

            var request = new VerifyPasswordApiRequest
            {
                DeviceId = this.context.Settings.DeviceId,
                DeviceOS = context.OSName
            };
            var response = await this.restHandler.PostApiCall<VerifyPasswordApiRequest, VerifyPasswordApiResponse>(capiUrl, request, false).ConfigureAwait(false);
            
            var result = new LoadProjectResult();
            // A password prompt is needed only when both hold; for example, Action
            // "verify_password" with IsMatch true takes the else branch and saves the project.
            if ((response.Action == "verify_password") && (!response.IsMatch))
            {
                result.EnterPassword = true;
            }
            else
            {
                // Any exception thrown here leaves Run before SaveProjectAsync, so a project is
                // saved only after its studies were listed.
                result.ProjectHasStudies = await this.CheckIfProjectHasStudies(capiUrl, validUrl.AbsolutePath).ConfigureAwait(false);

                var project = new Project()
                {
                    Link = this.ProjectLink,
                };
                await this.capiDal.SaveProjectAsync(project).ConfigureAwait(false);
            }

            this.capiBridge.SendValue(CallbackKey, result);
        }

        /// <summary>
        /// Sends the link's path as SubDirectory and returns true when at least one study comes
        /// back. A directory error in the response, or a rejection for offline use, becomes an
        /// InvalidOperationException.
        /// </summary>
        private async Task<bool> CheckIfProjectHasStudies(string url, string subDirectory)
        {
            var request = new ListStudiesApiRequest
            {
                DeviceId = this.context.Settings.DeviceId,
                DeviceOS = this.context.OSName,
                SubDirectory = subDirectory
            };

            ListStudiesApiResponse response;

            try
            {
                response = await this.restHandler.PostApiCall<ListStudiesApiRequest, ListStudiesApiResponse>(url, request, true).ConfigureAwait(false);
            }
            catch (Utils.RestHandlerException ex)
            {
                if (ex.Message.Contains("The surveys at this location are not enabled for offline interviewing."))
                {
                    throw new InvalidOperationException(@"The surveys at this location are not enabled for offline interviewing.");
                }

                // Other REST failures are rethrown unchanged, keeping their original stack trace.
                throw;
            }

            if (response.IsDirectoryError)
            {
                throw new InvalidOperationException(response.Error);
            }

            return response.Studies.Any();
        }
    }
}
