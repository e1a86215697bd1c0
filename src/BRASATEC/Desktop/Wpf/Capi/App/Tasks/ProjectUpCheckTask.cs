/*
 * Checks whether a saved project still accepts its stored password. It loads the project by
 * ProjectLink and posts a password check with the stored password. On a mismatch it sends a
 * StatusResult with Status "enter_password". Otherwise it sends an empty object.
 */
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using BRASATEC.Desktop.Wpf.Capi.App.Interfaces;
using BRASATEC.Desktop.Wpf.Capi.App.Models.Json;
using BRASATEC.Desktop.Wpf.Capi.App.Utils;

namespace BRASATEC.Desktop.Wpf.Capi.App.Tasks;

[ExcludeFromCodeCoverage]
internal class ProjectUpCheckTask : CapiTask
{
    private readonly IContext _context;
    private readonly IRestHandler _restHandler;
    private readonly ICapiDal _capiDal;
    public string ProjectLink { get; set; }

    public ProjectUpCheckTask(IContext context, IRestHandler restHandler, ICapiDal capiDal, ICapiBridge capiBridge) : base(capiBridge)
    {
        _context = context;
        _restHandler = restHandler;
        _capiDal = capiDal;
    }

    protected override async Task Run()
    {
        if (!InternetServices.IsInternetAvailable)
        {
            CapiBridge.SendError(CallbackKey, "Cannot reach the hosting servers. Please connect to the internet and try again.");
            return;
        }
        
        // The project must already be saved. Its LinkUri and Password are used directly for the
        // request.
        var project = await _capiDal.GetProjectAsync(ProjectLink).ConfigureAwait(false);
        var url = _context.GetCapiUrl(project.LinkUri);
        var apiRequest = new VerifyPasswordApiRequest
                             {
                                 DeviceId = _context.Settings.DeviceId,
                                 DeviceOS = _context.OSName,
                                 Password = project.Password,
                             };
        var result = await _restHandler.PostApiCall<VerifyPasswordApiRequest, VerifyPasswordApiResponse>(url, apiRequest, false).ConfigureAwait(false);

        // This is the same mismatch test the load tasks use. Here it becomes a status the UI can
        // act on instead of a flag on a LoadProjectResult.
        if (result.Action == "verify_password" && !result.IsMatch)
        {
            CapiBridge.SendValue(CallbackKey, new StatusResult { Status = "enter_password" });
        }
        else
        {
            CapiBridge.SendValue(CallbackKey, new object());
        }
    }
}
