/*
 * Builds the list of surveys shown to the user and sends it through the bridge under the task's
 * callback key, sorted by name and then by id. When a sync is requested and the network check
 * returns true, it posts a study-list request for each stored project link. It matches the
 * returned studies against locally saved studies by project name and then by study name, and saves
 * any studies not yet known. The per-project lists of local studies are shared and shrink as
 * matches are found, so whatever remains is appended afterwards. Without a sync, or when offline,
 * it reports only the saved studies, with a status taken from the project's deletion flag and the
 * study's load state.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CAPIDesktop.Interfaces;
using CAPIDesktop.Models.Domain;
using CAPIDesktop.Models.Json;
using CAPIDesktop.Utils;

namespace CAPIDesktop.Tasks
{
    public class SurveyListTask : CapiTask
    {
        private readonly ICapiDal capiDal;
        private readonly IStudyDal studyDal;
        private readonly IContext context;
        private readonly IRestHandler restHandler;

        /// <summary>
        /// Must be set before the task runs. When false, only saved studies are listed, even if a
        /// network is available.
        /// </summary>
        public bool ShouldSync { get; set; }

        public SurveyListTask(ICapiDal capiDal, IStudyDal studyDal,
            IContext context, IRestHandler restHandler, ICapiBridge capiBridge) : base(capiBridge)
        {
            this.capiDal = capiDal;
            this.studyDal = studyDal;
            this.context = context;
            this.restHandler = restHandler;
        }

        protected override async Task Run()
        {
            // Tri-state result: null means the settings forbid a connection, false means there is
            // no connection, and true means connected. Null or false only stop the task when a
            // sync was requested.
            var network = context.CanConnectToNetwork();
            if (ShouldSync)
            {
                if (network == null)
                {
                    capiBridge.SendError(CallbackKey,
                        "No internet connection is available based on your settings. Please modify your settings and try again.");
                    return;
                }

                if (network == false)
                {
                    capiBridge.SendError(CallbackKey,
                        "No internet connection is available. Please connect to the internet and try again.");
                    return;
                }
            }

            // Retrieve the existing studies
            var existingStudies = await capiDal.GetStudiesAsync(context)
                .ConfigureAwait(false);

            // create a map of the existing projects
            var projectStudiesMap = GetProjectsStudyMap(existingStudies);

            // Create list of studies that comes back from the api or they were failed to be added
            var results = new List<SurveyInfo>();

            // get the list of studies if we are not offline
            if (network == true && ShouldSync)
            {
                CapiTrace.WriteInfo("SurveyListTask checking links.");
                // Each stored project link gets its own request, so the number of API calls equals
                // the number of saved projects.
                var projects = await capiDal.GetProjectsAsync().ConfigureAwait(false);
                // One request object is reused for every project. The device fields are set once,
                // and only Password and SubDirectory are overwritten on each iteration.
                var requestBody = new ListStudiesApiRequest
                {
                    DeviceId = context.Settings.DeviceId,
                    DeviceOS = context.OSName
                };

                // Get the list of projects from the links table
                foreach (var project in projects)
                {
                    requestBody.Password = project.Password;
                    requestBody.SubDirectory = project.SubDirectory;
                    var url = context.GetCapiUrl(project.LinkUri);
                    ListStudiesApiResponse response = null;
                    try
                    {
                        response = await restHandler.PostApiCall<ListStudiesApiRequest, ListStudiesApiResponse>(url, requestBody, true)
                            .ConfigureAwait(false);
                    }
                    catch (VerifyPasswordException)
                    {
                        // Returning here sends no survey list and skips the remaining projects.
                        // Studies already saved for earlier projects in this loop stay saved.
                        capiBridge.SendValue(CallbackKey,
                            new StatusResult { Status = "enter_password", Link = project.Link });

                        return;
                    }

                    // check if we already have this project
                    if (projectStudiesMap.TryGetValue(response.ProjectName, out var studiesMap))
                    {
                        // attempt to get the studies that we know about them
                        var projectResults = await PrepareExistingProject(response, studiesMap, project).ConfigureAwait(false);
                        // PrepareExistingProject removes every matched study from studiesMap,
                        // which is the same list object held in projectStudiesMap. This is what
                        // the leftover loop below depends on.
                        results.AddRange(projectResults);
                    }
                    else
                    {
                        // it is a new project
                        var projectResults = await PrepareNewProject(response, project).ConfigureAwait(false);
                        results.AddRange(projectResults);
                    }
                }

                // now add the remaining projects to the results for display
                // get completes, incompletes, disqualified and recordspendingupload from map
                foreach (var map in projectStudiesMap)
                {
                    // Only unmatched studies remain at this point: those of projects the loop
                    // never reached through a response, and those missing from their project's
                    // response. Example: local project P holds A and B, and the response lists A
                    // and C. A is matched and removed, C is saved as new, and B is added here with
                    // its stored counts.
                    foreach (var study in map.Value)
                    {
                        var survey = new SurveyInfo
                        {
                            Id = study.Id,
                            Name = study.StudyName,
                            Completes = study.Completes,
                            Incompletes = study.Incompletes,
                            Disqualified = study.Disqualifieds,
                            ProjectLink = study.ProjectLink,
                            RecordsPendingUpload = study.RecordsPendingUpload,
                            Status = "updating"
                        };
                        results.Add(survey);
                    }
                }

                // Ordering by Name and then by Id gives a fixed order even when two projects
                // contain studies with the same name.
                capiBridge.SendValue(CallbackKey,
                    results.OrderBy(r => r.Name).ThenBy(r => r.Id));
            }
            else
            {
                // You are offline or wanted to just load
                CapiTrace.WriteInfo("SurveyListTask just loading existing projects.");
                foreach (var study in existingStudies)
                {
                    // The project is looked up once per study, so it is repeated for studies that
                    // share a project.
                    var project = await capiDal.GetProjectAsync(study.ProjectLink).ConfigureAwait(false);
                    var survey = new SurveyInfo
                    {
                        Id = study.Id,
                        Name = study.StudyName,
                        Completes = study.Completes,
                        Incompletes = study.Incompletes,
                        Disqualified = study.Disqualifieds,
                        ProjectLink = study.ProjectLink,
                        RecordsPendingUpload = study.RecordsPendingUpload
                    };

                    // The deletion flag is checked first, so a study in a project being deleted
                    // shows pending_delete even if it is fully loaded.
                    if (project.Deleting)
                        survey.Status = "pending_delete";
                    else if (studyDal.StudyIsLoaded(study))
                        survey.Status = "ready";
                    else
                    {
                        // Reached when the project is not being deleted and the study is not
                        // loaded. The user is told to sync.
                        survey.Status = "error";
                        survey.ErrorMessage = "This survey is not completely setup. Try syncing.";
                    }

                    results.Add(survey);
                }

                capiBridge.SendValue(CallbackKey,
                    results.OrderBy(r => r.Name).ThenBy(r => r.Id));
            }
        }

        /// <summary>
        /// Treats every study in the response as unknown. Each one is saved as a new Study under
        /// the project's link and name with zero counts, and its Id is read only after the save is
        /// awaited. An empty Studies collection yields an empty result.
        /// </summary>
        private async Task<IEnumerable<SurveyInfo>> PrepareNewProject(ListStudiesApiResponse response, Project project)
        {
            var results = new List<SurveyInfo>();

            foreach (var studyResponse in response.Studies)
            {
                // add it to the survey list
                var newStudy = new Study();
                newStudy.ProjectLink = project.Link;
                newStudy.ProjectName = response.ProjectName;
                newStudy.StudyServerPath = studyResponse.StudyPath;
                newStudy.StudyName = studyResponse.StudyName;
                await capiDal.SaveStudyAsync(newStudy).ConfigureAwait(false);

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
        /// Matches each returned study to a saved study of the same project by exact StudyName.
        /// SingleOrDefault throws if two saved studies in the project share that name. Matched
        /// studies keep their stored counts, and unmatched ones are saved as new with zero counts.
        /// Every entry is marked updating.
        /// </summary>
        private async Task<IEnumerable<SurveyInfo>> PrepareExistingProject(ListStudiesApiResponse response, IList<Study> studiesMap, Project project)
        {
            var results = new List<SurveyInfo>();

            foreach (var studyResponse in response.Studies)
            {
                var surveyInfo = new SurveyInfo();
                var studyName = studyResponse.StudyName;
                surveyInfo.Name = studyName;
                // Uses a lambda over studyName instead of studyResponse so the comparison reads
                // the local copy captured for this iteration.
                var study = studiesMap.SingleOrDefault(s => s.StudyName == studyName);

                if (study != null)
                {
                    surveyInfo.Id = study.Id;
                    surveyInfo.Completes = study.Completes;
                    surveyInfo.Incompletes = study.Incompletes;
                    surveyInfo.Disqualified = study.Disqualifieds;
                    surveyInfo.ProjectLink = study.ProjectLink;
                    surveyInfo.RecordsPendingUpload = study.RecordsPendingUpload;
                    surveyInfo.Status = "updating";
                    // Removing the match stops the leftover loop in Run from listing this study a
                    // second time.
                    studiesMap.Remove(study);
                }
                else
                {
                    // add it to the survey list
                    var newStudy = new Study();
                    newStudy.ProjectLink = project.Link;
                    newStudy.ProjectName = response.ProjectName;
                    newStudy.StudyServerPath = studyResponse.StudyPath;
                    newStudy.StudyName = studyName;
                    // The new study is saved before its Id is copied, so the returned entry refers
                    // to the stored record.
                    await capiDal.SaveStudyAsync(newStudy).ConfigureAwait(false);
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
        /// Groups studies by ProjectName, keeping input order within each group. The lists are
        /// mutable because Run and PrepareExistingProject remove matched studies from them.
        /// </summary>
        private IDictionary<string, IList<Study>> GetProjectsStudyMap(IEnumerable<Study> studies)
        {
            IDictionary<string, IList<Study>> map = new Dictionary<string, IList<Study>>();
            // Map the studies by project name
            foreach (var study in studies)
            {
                // The first study of a project creates its list and stores it in the map. Later
                // studies of that project append to the same list.
                if (!map.TryGetValue(study.ProjectName, out var studiesMap))
                {
                    studiesMap = new List<Study>();
                    map[study.ProjectName] = studiesMap;
                }

                // add the study to the map
                studiesMap.Add(study);

            }

            return map;
        }
    }
}
