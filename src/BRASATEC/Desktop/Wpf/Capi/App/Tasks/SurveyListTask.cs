/*
 * Builds the survey list from local storage alone or, when ShouldSync is set, by asking each
 * stored project's server which studies it has. Run is the override that does the work, and
 * CallbackKey and CapiBridge come from the base class. In sync mode, local studies are grouped by
 * project name. A server study that matches a local one by name is taken out of that grouping, an
 * unmatched server study is saved as new, and the local studies that remain are still listed. Each
 * branch sends one list ordered by name then Id, except for the early network error and the
 * password prompt.
 */
using BRASATEC.Desktop.Wpf.Capi.App.Interfaces;
using BRASATEC.Desktop.Wpf.Capi.App.Models.Domain;
using BRASATEC.Desktop.Wpf.Capi.App.Models.Json;
using BRASATEC.Desktop.Wpf.Capi.App.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;

namespace BRASATEC.Desktop.Wpf.Capi.App.Tasks
{
    [ExcludeFromCodeCoverage]
    class SurveyListTask : CapiTask
    {
        private readonly ICapiDal _capiDal;
        private readonly IStudyDal _studyDal;
        private readonly IContext _context;
        private readonly IRestHandler _restHandler;

        /// <summary>
        /// Selects the sync path; when it is false the task reports only local state, even when
        /// online.
        /// </summary>
        public bool ShouldSync { get; set; }
        
        public SurveyListTask(ICapiDal capiDal, IStudyDal studyDal, IContext context, IRestHandler restHandler, ICapiBridge capiBridge) : base(capiBridge)
        {
            _capiDal = capiDal;
            _studyDal = studyDal;
            _context = context;
            _restHandler = restHandler;
        }

        protected override async Task Run()
        {
            // Connectivity is sampled once; a requested sync without a connection fails
            // immediately, before anything is read from storage.
            var network = InternetServices.IsInternetAvailable;
            if (ShouldSync && !network)
            {
                CapiBridge.SendError(CallbackKey, "Cannot reach the hosting servers. Please connect to the internet and try again.");
                return;
            }

            var studies = await _capiDal.GetStudiesAsync(_context).ConfigureAwait(false);
            // The lists in this map are changed by PrepareExistingProject, which removes matched
            // studies, so the leftover loop below sees only unmatched ones.
            var projectStudiesMap = GetProjectsStudyMap(studies);
            var results = new List<SurveyInfo>();

            if (network && ShouldSync)
            {
                CapiTrace.WriteInfo("SurveyListTask checking links.");
                var projects = await _capiDal.GetProjectsAsync().ConfigureAwait(false);
                // One request object is reused for all projects; only Password and SubDirectory
                // change between iterations.
                var requestBody = new ListStudiesApiRequest() { DeviceId = _context.Settings.DeviceId, DeviceOS = _context.OSName };
                foreach (var project in projects)
                {
                    requestBody.Password = project.Password;
                    requestBody.SubDirectory = project.SubDirectory;
                    var url = _context.GetCapiUrl(project.LinkUri);

                    ListStudiesApiResponse response = null;
                    try
                    {
                        response = await _restHandler.PostApiCall<ListStudiesApiRequest, ListStudiesApiResponse>(url, requestBody, true).ConfigureAwait(false);
                    }
                    catch (VerifyPasswordException)
                    {
                        // A password check failure for any project ends the whole run with an
                        // enter_password status that carries that project's link; the results
                        // gathered so far are not sent, but studies already saved for earlier
                        // projects stay saved.
                        CapiBridge.SendValue(CallbackKey, new StatusResult { Status = "enter_password", Link = project.Link });
                        return;
                    }

                    // Matching compares the ProjectName returned by the server with the
                    // ProjectName stored on local studies, not with the project link.
                    if (projectStudiesMap.TryGetValue(response.ProjectName, out var studiesMap))
                    {
                        var projectResults = await PrepareExistingProject(response, studiesMap, project).ConfigureAwait(false);
                        results.AddRange(projectResults);
                    }
                    else
                    {
                        var projectResults = await PrepareNewProject(response, project).ConfigureAwait(false);
                        results.AddRange(projectResults);
                    }
                }

                // any studies that were locally found that are no longer present on the server need to be set to updating
                foreach (var projectStudies in projectStudiesMap)
                {
                    // Example: locally, project P has s1 and s2, and the server lists s2 and s3;
                    // s2 is matched and removed, s3 is saved as new, and s1 lands here, so all
                    // three are sent with status updating. All studies of a local project whose
                    // name the server never returned land here too.
                    foreach (var remainingStudy in projectStudies.Value)
                    {
                        var surveyInfo = new SurveyInfo
                        {
                            Id = remainingStudy.Id,
                            Name = remainingStudy.StudyName,
                            Completes = remainingStudy.Completes,
                            Incompletes = remainingStudy.Incompletes,
                            Disqualified = remainingStudy.Disqualifieds,
                            ProjectLink = remainingStudy.ProjectLink,
                            RecordsPendingUpload = remainingStudy.RecordsPendingUpload,
                            Status = "updating"
                        };
                        results.Add(surveyInfo);
                    }
                }

                // Sorting by name then Id gives the same ordering in both branches.
                CapiBridge.SendValue(CallbackKey, results.OrderBy(r => r.Name).ThenBy(r => r.Id));
            }
            else
            {
                CapiTrace.WriteInfo("SurveyListTask just loading existing projects.");
                foreach (var study in studies)
                {
                    // One project lookup runs per study, and a project marked Deleting takes
                    // precedence over the load check, so its studies show pending_delete even when
                    // loaded.
                    var project = await _capiDal.GetProjectAsync(study.ProjectLink).ConfigureAwait(false);
                    var surveyInfo = new SurveyInfo
                    {
                        Id = study.Id,
                        Name = study.StudyName,
                        Completes = study.Completes,
                        Incompletes = study.Incompletes,
                        Disqualified = study.Disqualifieds,
                        ProjectLink = study.ProjectLink,
                        RecordsPendingUpload = study.RecordsPendingUpload
                    };
                    if (project.Deleting)
                    {
                        surveyInfo.Status = "pending_delete";
                    }
                    else if (_studyDal.StudyIsLoaded(study))
                    {
                        surveyInfo.Status = "ready";
                    }
                    else
                    {
                        surveyInfo.Status = "error";
                        surveyInfo.ErrorMessage = "This survey is not completely setup. Try syncing.";
                    }
                    results.Add(surveyInfo);
                }
                CapiBridge.SendValue(CallbackKey, results.OrderBy(r => r.Name).ThenBy(r => r.Id));
            }
        }

        /// <summary>
        /// Used when no local study carries the server's project name: each listed study is saved
        /// and reported with zero counts and status updating, and its Id is read after
        /// SaveStudyAsync has run.
        /// </summary>
        private async Task<IEnumerable<SurveyInfo>> PrepareNewProject(ListStudiesApiResponse response, Project project)
        {
            var results = new List<SurveyInfo>();
            foreach (var studyResult in response.Studies)
            {
                var newStudy = new Study();
                newStudy.ProjectLink = project.Link;
                newStudy.ProjectName = response.ProjectName;
                newStudy.StudyServerPath = studyResult.StudyPath;
                newStudy.StudyName = studyResult.StudyName;
                await _capiDal.SaveStudyAsync(newStudy).ConfigureAwait(false);

                var surveyInfo = new SurveyInfo
                {
                    Id = newStudy.Id,
                    Name = newStudy.StudyName,
                    Completes = 0,
                    Incompletes = 0,
                    Disqualified = 0,
                    RecordsPendingUpload = 0,
                    ProjectLink = newStudy.ProjectLink,
                    Status = "updating"
                };
                results.Add(surveyInfo);
            }

            return results;
        }

        /// <summary>
        /// Save new studies for the project link from the result set. If we already have the study, mark it as updating.
        /// </summary>
        private async Task<IEnumerable<SurveyInfo>> PrepareExistingProject(ListStudiesApiResponse response, IList<Study> studiesMap, Project project)
        {
            var results = new List<SurveyInfo>();
            foreach (var studyResult in response.Studies)
            {
                var surveyInfo = new SurveyInfo();
                // The server's study name is both shown in the list and used as the match key.
                var studyName = surveyInfo.Name = studyResult.StudyName;
                // SingleOrDefault throws InvalidOperationException if two local studies in this
                // project share the name, and the exception propagates out of this method.
                var foundStudy = studiesMap.SingleOrDefault(s => s.StudyName == studyName);
                if (foundStudy != null)
                {
                    surveyInfo.Id = foundStudy.Id;
                    surveyInfo.Completes = foundStudy.Completes;
                    surveyInfo.Incompletes = foundStudy.Incompletes;
                    surveyInfo.Disqualified = foundStudy.Disqualifieds;
                    surveyInfo.ProjectLink = foundStudy.ProjectLink;
                    surveyInfo.RecordsPendingUpload = foundStudy.RecordsPendingUpload;
                    surveyInfo.Status = "updating";

                    // remove the study from the list, the rest will get set to "updating" later.
                    studiesMap.Remove(foundStudy);
                }
                else
                {
                    // A server study with no local match is created exactly as in
                    // PrepareNewProject.
                    var newStudy = new Study();
                    newStudy.ProjectLink = project.Link;
                    newStudy.ProjectName = response.ProjectName;
                    newStudy.StudyServerPath = studyResult.StudyPath;
                    newStudy.StudyName = studyName;
                    await _capiDal.SaveStudyAsync(newStudy).ConfigureAwait(false);

                    surveyInfo.Id = newStudy.Id;
                    surveyInfo.Completes = 0;
                    surveyInfo.Incompletes = 0;
                    surveyInfo.Disqualified = 0;
                    surveyInfo.RecordsPendingUpload = 0;
                    surveyInfo.ProjectLink = newStudy.ProjectLink;
                    surveyInfo.Status = "updating";
                }
                results.Add(surveyInfo);
            }

            return results;
        }

        /// <summary>
        /// Groups studies by ProjectName and keeps their input order within each list; a study with
        /// a null ProjectName makes the dictionary lookup throw ArgumentNullException.
        /// </summary>
        private IDictionary<string, IList<Study>> GetProjectsStudyMap(IEnumerable<Study> studies)
        {
            var map = new Dictionary<string, IList<Study>>();
            foreach (var study in studies)
            {
                if (!map.TryGetValue(study.ProjectName, out var projectStudies))
                {
                    projectStudies = new List<Study>();
                    map[study.ProjectName] = projectStudies;
                }
                projectStudies.Add(study);
            }
            return map;
        }
    }
}
