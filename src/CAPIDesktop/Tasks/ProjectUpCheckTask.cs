/*
 * Rechecks whether a saved project's stored password is still accepted by the server. After the
 * same network gate used elsewhere, it loads the project by ProjectLink, builds the API URL from
 * its stored Uri and posts a verify-password request with the saved password. If the server
 * rejects the password, the callback receives a status asking for a new one; otherwise it receives
 * an empty object.
 */
using CAPIDesktop.Interfaces;
using CAPIDesktop.Models.Domain;
using CAPIDesktop.Models.Json;
using System.Threading.Tasks;

namespace CAPIDesktop.Tasks
{
    public class ProjectUpCheckTask : CapiTask
    {
        private readonly IContext context;
        private readonly IRestHandler restHandler;
        private readonly ICapiDal capiDal;

        public string ProjectLink { get; set; }

        public ProjectUpCheckTask(IContext context, IRestHandler restHandler, ICapiDal capiDal, ICapiBridge capiBridge) : base(capiBridge)
        {
            this.context = context;
            this.restHandler = restHandler;
            this.capiDal = capiDal;
        }

        protected override async Task Run()
        {
            var hasInternet = context.CanConnectToNetwork();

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

            // ProjectLink must name a saved project, because its LinkUri and Password are read
            // next.
            var project = await capiDal.GetProjectAsync(ProjectLink).ConfigureAwait(false);

            var capiUrl = context.GetCapiUrl(project.LinkUri);

            var request = new VerifyPasswordApiRequest
            {
                DeviceId = context.Settings.DeviceId,
                DeviceOS = context.OSName,
                Password = project.Password
            };

            var response = await restHandler.PostApiCall<VerifyPasswordApiRequest, VerifyPasswordApiResponse>(capiUrl, request, false).ConfigureAwait(false);

            // Only an explicit verify_password reply without a match triggers the enter_password
            // status. Any other action, or a match, counts as success.
            if (response.Action == "verify_password" && !response.IsMatch)
            {
                // The status tells the UI to prompt for a password. Nothing stored is changed
                // here.
                capiBridge.SendValue(CallbackKey, new StatusResult { Status = "enter_password" });
            }
            else
            {
                capiBridge.SendValue<object>(CallbackKey, new object());
            }
        }
    }
}
