/*
 * Validates a link the user typed for a new project, checks it with the server, and saves it if no
 * password is needed. Checks run in a fixed order: internet access, empty or scheme-only input, an
 * http/https prefix, cleaning through the URL validator, and conflicts with saved projects. Then
 * it posts a password check without a password to the API URL built from the cleaned link. If the
 * server wants a password that did not match, only EnterPassword is flagged. Otherwise studies are
 * checked and the project is saved. Every early exit sends an error under CallbackKey, and a
 * normal finish sends a LoadProjectResult.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using BRASATEC.Desktop.Wpf.Capi.App.Interfaces;
using BRASATEC.Desktop.Wpf.Capi.App.Models.Domain;
using BRASATEC.Desktop.Wpf.Capi.App.Models.Json;
using BRASATEC.Desktop.Wpf.Capi.App.Utils;

namespace BRASATEC.Desktop.Wpf.Capi.App.Tasks;

[ExcludeFromCodeCoverage]
internal class LoadProjectTask : CapiTask
{
    private readonly IContext _context;
    private readonly ICapiDal _capiDal;
    private readonly IRestHandler _restHandler;
    private readonly IUrlValidator _urlValidator;

    public LoadProjectTask(IContext context, ICapiDal capiDal, IRestHandler restHandler, ICapiBridge capiBridge, IUrlValidator urlValidator) : base(capiBridge)
    {
        _context = context;
        _capiDal = capiDal;
        _restHandler = restHandler;
        _urlValidator = urlValidator;
    }

    #region Properties

    public string ProjectLink { get; set; }

    #endregion

    #region Tasks


    protected override async Task Run()
    {
        // This runs before any checks on the link, so an offline user gets the connection message
        // instead of a validation or HTTP error.
        if (!InternetServices.IsInternetAvailable)
        {
            CapiBridge.SendError(CallbackKey, "Cannot reach the hosting servers. Please connect to the internet and try again.");
            return;
        }

        // Basic url validation
        if (ProjectLink.Length == 0 || ProjectLink == "http://" || ProjectLink == "https://")
        {
            CapiBridge.SendError(CallbackKey, "Please enter a complete project link.");
            return;
        }

        if (!ProjectLink.StartsWith("https://") && !ProjectLink.StartsWith("http://"))
        {
            CapiBridge.SendError(CallbackKey, "Project links may only start with http or https.");
            return;
        }

        // The cleaned validUrl, not the raw text, is used for the duplicate checks, the API URL
        // and the saved link.
        if (!_urlValidator.CreateCleanUri(ProjectLink, out var validUrl))
        {
            CapiBridge.SendError(CallbackKey, "Please enter a valid project link.");
            return;
        }

        // Check for duplicate projects
        foreach (var existingProject in await _capiDal.GetProjectsAsync().ConfigureAwait(false))
        {
            // Validate returns a non-empty message when the new link clashes with a saved one. The
            // first clash ends Run with that message. With no saved projects the loop does
            // nothing.
            var validationResult = _urlValidator.Validate(validUrl, existingProject.LinkUri);
            if (!string.IsNullOrEmpty(validationResult))
            {
                CapiBridge.SendError(CallbackKey, validationResult);
                return;
            }
        }

        // Replace the original project link with the cleaned url in case the original had syntax problems
        ProjectLink = validUrl.ToString();
        // Both the password request and the study listing post to this same URL.
        var url = _context.GetCapiUrl(validUrl);
        
        var apiRequest = new VerifyPasswordApiRequest
                             {
                                 DeviceId = _context.Settings.DeviceId,
                                 DeviceOS = _context.OSName
                             };
        var result = await _restHandler.PostApiCall<VerifyPasswordApiRequest, VerifyPasswordApiResponse>(url, apiRequest, false).ConfigureAwait(false);

        var loadProjectResult = new LoadProjectResult();

        // Only ask for password if we didn't give the password as a querystring
        if (result.Action == "verify_password" && !result.IsMatch)
        {
            loadProjectResult.EnterPassword = true;
        }
        else
        {
            loadProjectResult.ProjectHasStudies = await CheckIfProjectHasStudies(url, validUrl.AbsolutePath).ConfigureAwait(false);

            // The project is saved with no Password, because this branch is only reached when the
            // server did not ask for one or it already matched.
            var cleanProject = new Project { Link = ProjectLink };
            await _capiDal.SaveProjectAsync(cleanProject).ConfigureAwait(false);
        }

        CapiBridge.SendValue(CallbackKey, loadProjectResult);
    }

    private async Task<bool> CheckIfProjectHasStudies(string url, string subDirectory)
    {
        var apiRequest = new ListStudiesApiRequest
                             {
                                 DeviceId = _context.Settings.DeviceId,
                                 DeviceOS = _context.OSName,
                                 SubDirectory = subDirectory
                             };
        try
        {
            var apiResponse = await _restHandler.PostApiCall<ListStudiesApiRequest, ListStudiesApiResponse>(url, apiRequest, true).ConfigureAwait(false);
            
            // A directory error from the server becomes an InvalidOperationException that carries
            // the server's Error text.
            if (apiResponse.IsDirectoryError)
            {
                throw new InvalidOperationException(apiResponse.Error);
            }

            // An empty Studies list gives false, so ProjectHasStudies tells the caller there is
            // nothing to download yet.
            return apiResponse.Studies.Any();
        }
        catch (RestHandlerException ex)
        {
            // A RestHandlerException that carries this text is replaced by an
            // InvalidOperationException with just this sentence. Any other such exception is
            // rethrown with "throw;", which keeps its stack trace.
            if (ex.Message.Contains("The surveys at this location are not enabled for offline interviewing."))
            {
                throw new InvalidOperationException("The surveys at this location are not enabled for offline interviewing.");
            }
            else
            {
                throw;
            }
        }
    }
    #endregion
}
