/*
 * Handles the second step for a project that needs a password. It rebuilds the API URL from
 * ProjectLink and sends Password with a password-check request. On a mismatch only InvalidPassword
 * is flagged. Otherwise the project is saved with its link and password, after a study check when
 * IsProjectLoad is set. The outcome is sent as a LoadProjectResult under CallbackKey.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using BRASATEC.Desktop.Wpf.Capi.App.Interfaces;
using BRASATEC.Desktop.Wpf.Capi.App.Models.Domain;
using BRASATEC.Desktop.Wpf.Capi.App.Models.Json;

namespace BRASATEC.Desktop.Wpf.Capi.App.Tasks;

[ExcludeFromCodeCoverage]
internal class ProjectPasswordTask : CapiTask
{
    private readonly ICapiDal _capiDal;
    private readonly IContext _context;
    private readonly IRestHandler _restHandler;
    private readonly IUrlValidator _urlValidator;

    public ProjectPasswordTask(ICapiDal capiDal, IContext context, IRestHandler restHandler, ICapiBridge capiBridge, IUrlValidator urlValidator) : base(capiBridge)
    {
        _capiDal = capiDal;
        _context = context;
        _restHandler = restHandler;
        _urlValidator = urlValidator;
    }

    #region Properties

    public string ProjectLink { get; set; }
    public string Password { get; set; }

    public bool IsProjectLoad { get; set; }
    #endregion

    #region Tasks

    protected override async Task Run()
    {
        if (!Utils.InternetServices.IsInternetAvailable)
        {
            CapiBridge.SendError(CallbackKey, "Cannot reach the hosting servers. Please connect to the internet and try again.");
            return;
        }

        _urlValidator.CreateCleanUri(ProjectLink, out var validUrl);
        var url = _context.GetCapiUrl(validUrl);
        // An empty password becomes null. This overwrites the property, so the check request, the
        // study listing and the saved project all see null instead of "".
        Password = Password == "" ? null : Password;

        var apiRequest = new VerifyPasswordApiRequest
                             {
                                 DeviceId = _context.Settings.DeviceId,
                                 DeviceOS = _context.OSName,
                                 Password = Password
                             };
        // The same request type LoadProjectTask sends, but here with the user's password. The
        // server's IsMatch decides the branch below.
        var result = await _restHandler.PostApiCall<VerifyPasswordApiRequest, VerifyPasswordApiResponse>(url, apiRequest, false).ConfigureAwait(false);

        var loadProjectResult = new LoadProjectResult();
        if (result.Action == "verify_password" && !result.IsMatch)
        {
            loadProjectResult.InvalidPassword = true;
        }
        else
        {
            // When IsProjectLoad is false the study listing is skipped and ProjectHasStudies keeps
            // its default of false.
            if (IsProjectLoad)
            {
                loadProjectResult.ProjectHasStudies = await CheckIfProjectHasStudies(url, validUrl.AbsolutePath).ConfigureAwait(false);
            }

            // Link stores ProjectLink exactly as the caller set it, while LoadProjectTask stores
            // the text of the cleaned URI.
            var dbProject = new Project
                                {
                                    Link = ProjectLink,
                                    Password = Password
                                };

            await _capiDal.SaveProjectAsync(dbProject).ConfigureAwait(false);
        }

        CapiBridge.SendValue(CallbackKey, loadProjectResult);
    }

    private async Task<bool> CheckIfProjectHasStudies(string url, string subDirectory)
    {
        // Unlike the version in LoadProjectTask, this request includes Password and has no catch.
        // Any failure leaves Run before the project is saved.
        var apiRequest = new ListStudiesApiRequest
                             {
                                 DeviceId = _context.Settings.DeviceId,
                                 DeviceOS = _context.OSName,
                                 Password = Password,
                                 SubDirectory = subDirectory
                             };
        var apiResponse = await _restHandler.PostApiCall<ListStudiesApiRequest, ListStudiesApiResponse>(url, apiRequest, true).ConfigureAwait(false);

        return apiResponse.Studies.Any();
    }
    #endregion
}
