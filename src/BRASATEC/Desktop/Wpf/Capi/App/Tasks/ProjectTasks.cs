/*
 * Serves the project-list actions the UI calls through the bridge, each answering under the given
 * callbackKey. It can list saved projects with their pending upload counts, remove a project, or
 * force-remove a project with its studies. Each method catches every exception, logs it with
 * CapiTrace and sends a short generic error, so no exception reaches the caller. A normal removal
 * is postponed when the project still has studies: it only sets the Deleting flag.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BRASATEC.Desktop.Wpf.Capi.App.Interfaces;
using BRASATEC.Desktop.Wpf.Capi.App.Models.Json;
using BRASATEC.Desktop.Wpf.Capi.App.Utils;

namespace BRASATEC.Desktop.Wpf.Capi.App.Tasks;

[ExcludeFromCodeCoverage]
internal class ProjectTasks : IProjectTasks
{
    private readonly ICapiDal _capiDal;
    private readonly ICapiBridge _capiBridge;
    private readonly IContext _context;

    public ProjectTasks(ICapiDal capiDal, IContext context, ICapiBridge capiBridge)
    {
        _capiDal = capiDal;
        _capiBridge = capiBridge;
        _context = context;
    }

    public async Task GetProjectLinksAsync(string callbackKey)
    {
        try
        {
            // Querying for all projects can take a couple of seconds since we need to count the number of waiting studies for each of the projects
            var projectInfo = new System.Collections.Generic.List<ProjectInfo>();
            // Task.WhenAll runs the study query for every project at once. Its results keep the
            // order of the project list. If any query fails, the catch below sends an error and no
            // list is sent.
            projectInfo.AddRange(
                await Task.WhenAll(
                    (await _capiDal.GetProjectsAsync().ConfigureAwait(false)).Select(
                        async p =>
                        {
                            // Adds up pending records across the project's studies. For example,
                            // studies with 3 and 0 pending give 3, and a project with no studies
                            // gives 0.
                            var count = (await _capiDal.GetStudiesFromProjectAsync(p.Link, _context).ConfigureAwait(false)).Sum(s => s.RecordsPendingUpload);
                            return new ProjectInfo
                                       {
                                           ProjectLink = p.Link,
                                           RecordsPendingUpload = count
                                       };
                        })).ConfigureAwait(false));
            
            _capiBridge.SendValue(callbackKey, projectInfo);
        }
        catch (Exception ex)
        {
            CapiTrace.WriteError(ex, "Error loading project links.");
            _capiBridge.SendError(callbackKey, "Error loading project links.");
        }
    }

    public async Task RemoveProjectAsync(string callbackKey, string projectLink)
    {
        try
        {
            var studyCount = await _capiDal.GetStudyCountForProjectLink(projectLink).ConfigureAwait(false);
            // With no studies the project row is deleted at once, and InitializeProjectsPage is
            // run in the page to redraw the list.
            if (studyCount == 0)
            {
                await _capiDal.DeleteProjectAsync(projectLink).ConfigureAwait(false);
                _capiBridge.ExecuteScript("InitializeProjectsPage();");
            }
            else
            {
                // Projects with existing studies need to delay the deletion until those studies get removed
                var project = await _capiDal.GetProjectAsync(projectLink).ConfigureAwait(false);
                // The record is kept and only flagged, so the project is still stored while its
                // studies remain.
                project.Deleting = true;
                await _capiDal.SaveProjectAsync(project).ConfigureAwait(false);
            }

            // An empty object signals success in both branches. The UI learns of a deferred delete
            // only through the Deleting flag.
            _capiBridge.SendValue(callbackKey, new object());
        }
        catch (Exception ex)
        {
            CapiTrace.WriteError(ex, "Error removing project link " + projectLink + ".");
            _capiBridge.SendError(callbackKey, "Error removing project.");
        }
    }

    public async Task ForceRemoveProjectAsync(string callbackKey, string projectLink)
    {
        try
        {
            //First delete studies
            var studies = await _capiDal.GetStudiesFromProjectAsync(projectLink, _context).ConfigureAwait(false);
            // Each study's database row is deleted before its folder. If a folder delete throws,
            // later studies and the project itself stay, and the error is reported.
            foreach (var study in studies)
            {
                CapiTrace.WriteInfo("Force removing study Id " + study.Id + " - " + study.StudyName+ ".");
                await _capiDal.DeleteStudyAsync(study.Id).ConfigureAwait(false);
                if (Directory.Exists(study.LocalPath))
                {
                    Directory.Delete(study.LocalPath, recursive: true);
                }
            }

            CapiTrace.WriteInfo("Force removing project link " + projectLink + ".");
            // The project row is deleted only after every study was handled without an exception.
            await _capiDal.DeleteProjectAsync(projectLink).ConfigureAwait(false);
            _capiBridge.SendValue(callbackKey, new object());
        }
        catch (Exception ex)
        {
            CapiTrace.WriteError(ex, "Error force removing project link " + projectLink + ".");
            _capiBridge.SendError(callbackKey, "Error removing project.");
        }
    }
}
