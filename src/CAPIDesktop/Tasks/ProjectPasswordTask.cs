/*
 * Verifies a project link's password with the server and, if it is accepted, stores the project
 * locally, then reports a LoadProjectResult through the bridge under CallbackKey. Run stops early
 * with an error when the network check does not return true. It then turns the cleaned link into
 * the API URL, posts a verify-password request and, for a project load only, asks the server
 * whether the project has any studies. ProjectLink, Password and IsProjectLoad must be set before
 * Run executes, because every request reads them.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CAPIDesktop.Interfaces;
using CAPIDesktop.Models.Domain;
using CAPIDesktop.Models.Json;
using CAPIDesktop.Utils;
using Newtonsoft.Json;

namespace CAPIDesktop.Tasks
{
    public class ProjectPasswordTask : CapiTask
    {
        private readonly ICapiDal capiDal;
        private readonly IContext context;
        private readonly IRestHandler restHandler;
        private readonly IUrlValidator urlValidator;

        public string ProjectLink { get; set; }
        public string Password { get; set; }
        public bool IsProjectLoad { get; set; }

        public ProjectPasswordTask(ICapiDal capiDal, IContext context, IRestHandler restHandler, ICapiBridge capiBridge, IUrlValidator urlValidator) : base(capiBridge)
        {
            this.capiDal = capiDal;
            this.context = context;
            this.restHandler = restHandler;
            this.urlValidator = urlValidator;
        }

        protected override async Task Run()
        {
            var hasInternet = context.CanConnectToNetwork();

            // A null check result and a false one send different messages; only true goes on.
            if (hasInternet == null)
            {
                capiBridge.SendError(CallbackKey, "No internet connection is available based on your settings. Please modify your settings and try again.");
                return;
            }

            if (hasInternet == false)
            {
                capiBridge.SendError(CallbackKey, "No internet connection is available. Please connect to the internet and try again.");
                return;
            }

            // Only the cleaned Uri is used from here on; the return value is ignored.
            urlValidator.CreateCleanUri(ProjectLink, out var validUrl);
            var capiUrl = context.GetCapiUrl(validUrl);
            // An empty password becomes null, so for "" both the request and the saved project
            // carry null rather than an empty string.
            Password = Password == "" ? null : Password;

            var request = new VerifyPasswordApiRequest
            {
                DeviceId = context.Settings.DeviceId,
                DeviceOS = context.OSName,
                Password = Password
            };

            var response = await restHandler.PostApiCall<VerifyPasswordApiRequest, VerifyPasswordApiResponse>(capiUrl, request, false).ConfigureAwait(false);

            var result = new LoadProjectResult();

            // Only an explicit verify_password reply with no match counts as a wrong password. In
            // that case nothing is saved and the result goes back with InvalidPassword set.
            if (response.Action == "verify_password" && !response.IsMatch)
            {
                result.InvalidPassword = true;
            }
            else
            {
                if (IsProjectLoad)
                {
                    // The path part of the cleaned URL is sent as the subdirectory.
                    result.ProjectHasStudies = await CheckIfProjectHasStudies(capiUrl, validUrl.AbsolutePath).ConfigureAwait(false);
                }

                // The raw ProjectLink as the user supplied it is stored, not the cleaned Uri.
                var project = new Project
                {
                    Link = ProjectLink,
                    Password = Password
                };

                await capiDal.SaveProjectAsync(project).ConfigureAwait(false);
            }

            capiBridge.SendValue(CallbackKey, result);
        }

        /// <summary>
        /// Checks whether the project has any studies available for download.
        /// </summary>
        private async Task<bool> CheckIfProjectHasStudies(string url, string subDirectory)
        {
            // Reads the Password property, so it depends on Run having already turned "" into
            // null.
            var request = new ListStudiesApiRequest
            {
                DeviceId = context.Settings.DeviceId,
                DeviceOS = context.OSName,
                Password = Password,
                SubDirectory = subDirectory
            };
            var response = await restHandler.PostApiCall<ListStudiesApiRequest, ListStudiesApiResponse>(url, request, true).ConfigureAwait(false);
            // True when the server lists at least one study.
            return response.Studies.Any();
        }
    }
}
