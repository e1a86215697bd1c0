/*
 * Serves project-level requests from the UI, answering each through the bridge under the caller's
 * callback key. One method lists the saved projects together with their pending-upload counts.
 * Another removes a project at once when it has no studies and otherwise only flags it as
 * deleting. A third deletes a project's studies, their local folders and then the project itself.
 * Each public method catches its own exceptions, traces them and sends a generic error, so
 * failures never propagate to the caller.
 */
using CAPIDesktop.Interfaces;
using CAPIDesktop.Models.Domain;
using CAPIDesktop.Models.Json;
using CAPIDesktop.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace CAPIDesktop.Tasks
{
    public class ProjectTasks : IProjectTasks
    {
        private readonly ICapiDal capiDal;
        private readonly ICapiBridge capiBridge;
        private readonly IContext context;

        public ProjectTasks(ICapiDal capiDal, IContext context, ICapiBridge capiBridge)
        {
            this.capiDal = capiDal;
            this.capiBridge = capiBridge;
            this.context = context;
        }

        public async Task GetProjectLinksAsync(string callbackKey)
        {
            try
            {
                var projectLinks = new List<ProjectInfo>();

                // Every project's studies are loaded concurrently. Task.WhenAll keeps the results
                // in the same order as the projects, so the list order matches GetProjectsAsync.
                ProjectInfo[] pendingUploads = await Task.WhenAll((await capiDal.GetProjectsAsync().ConfigureAwait(false))
                    .Select(async p =>
                        {
                            // A project's count is the total of RecordsPendingUpload across its
                            // studies, for example 3 + 0 + 2 = 5. A project with no studies gets
                            // 0.
                            var projectPendingUpload = (await capiDal.GetStudiesFromProjectAsync(p.Link, context).ConfigureAwait(false)).Sum(s => s.RecordsPendingUpload);

                            return new ProjectInfo()
                            {
                                ProjectLink = p.Link,
                                RecordsPendingUpload = projectPendingUpload
                            };
                        })
                    ).ConfigureAwait(false);

                projectLinks.AddRange(pendingUploads);

                capiBridge.SendValue(callbackKey, projectLinks);
            }
            catch (Exception e)
            {
                CapiTrace.WriteError(e, "Error loading project links.");
                capiBridge.SendError(callbackKey, "Error loading project links.");
            }
        }

        public async Task RemoveProjectAsync(string callbackKey, string projectLink)
        {
            try
            {
                var studyCount = await capiDal.GetStudyCountForProjectLink(projectLink).ConfigureAwait(false);

                // Only a project with no studies is deleted immediately, and the projects page
                // script is then rerun to refresh the list.
                if (studyCount == 0)
                {
                    await capiDal.DeleteProjectAsync(projectLink).ConfigureAwait(false);
                    capiBridge.ExecuteScript("InitializeProjectsPage();");
                }
                else
                {
                    // With studies still present, the project record is kept and only marked
                    // Deleting.
                    Project project = await capiDal.GetProjectAsync(projectLink).ConfigureAwait(false);
                    project.Deleting = true;
                    await capiDal.SaveProjectAsync(project).ConfigureAwait(false);
                }
                // Both branches report success with an empty object.
                capiBridge.SendValue<object>(callbackKey, new object());
            }
            catch (Exception e)
            {
                CapiTrace.WriteError(e, "Error removing project link " + projectLink + ".");
                capiBridge.SendError(callbackKey, "Error removing project.");
            }
        }

        public async Task ForceRemoveProjectAsync(string callbackKey, string projectLink)
        {
            try
            {
                var studies = await capiDal.GetStudiesFromProjectAsync(projectLink, context).ConfigureAwait(false);

                // Studies are removed one by one. If an exception stops the loop, the studies
                // already removed stay deleted and the project record remains.
                foreach (var study in studies)
                {
                    CapiTrace.WriteInfo("Force removing study Id " + study.Id + " - " + study.StudyName + ".");
                    await capiDal.DeleteStudyAsync(study.Id).ConfigureAwait(false);

                    // The existence check means a missing local folder does not throw, and the
                    // database deletion still counts.
                    if (Directory.Exists(study.LocalPath))
                    {
                        // The recursive delete removes the whole study folder, including its
                        // contents.
                        Directory.Delete(study.LocalPath, true);
                    }
                }

                CapiTrace.WriteInfo("Force removing project link " + projectLink + ".");
                // The project is deleted only after all of its studies are gone.
                await capiDal.DeleteProjectAsync(projectLink).ConfigureAwait(false);
                capiBridge.SendValue<object>(callbackKey, new object());
            }
            catch (Exception e)
            {
                CapiTrace.WriteError(e, "Error force removing project link " + projectLink + ".");
                capiBridge.SendError(callbackKey, "Error removing project.");
            }
        }
    }
}
