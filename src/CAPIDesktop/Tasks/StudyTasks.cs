/*
 * Handles study-level requests from the UI by loading a study by id and replying through the
 * bridge. One method hands the study to the bridge to launch the survey. The other returns a
 * summary of the study's name, counts, project link and pending uploads. Only the summary method
 * catches errors and reports them as a callback error.
 */
using CAPIDesktop.Interfaces;
using CAPIDesktop.Models.Domain;
using CAPIDesktop.Models.Json;
using CAPIDesktop.Utils;
using System;
using System.Threading.Tasks;

namespace CAPIDesktop.Tasks
{
    public class StudyTasks : IStudyTasks
    {
        private readonly ICapiDal capiDal;
        private readonly ICapiBridge capiBridge;
        private readonly IContext context;

        public StudyTasks(ICapiDal capiDal, ICapiBridge capiBridge, IContext context)
        {
            this.capiDal = capiDal;
            this.capiBridge = capiBridge;
            this.context = context;
        }

        public async Task RunSurvey(string callbackKey, string studyId)
        {
            // There is no try/catch here, so a failed lookup or launch propagates to the caller,
            // and the callback gets no error.
            var study = await capiDal.GetStudyAsync(studyId, context).ConfigureAwait(false);
            capiBridge.LaunchStudy(study);

            // Success is signalled right after LaunchStudy returns.
            capiBridge.SendValue<object>(callbackKey, new object());
        }
        
        public async Task GetSurveyInfo(string callbackKey, string studyId)
        {
            try
            {
                var study = await capiDal.GetStudyAsync(studyId, context).ConfigureAwait(false);
                // The summary copies the study's fields, mapping Disqualifieds to Disqualified.
                var info = new SurveyInfo
                {
                    Id = study.Id,
                    Name = study.StudyName,
                    Completes = study.Completes,
                    Disqualified = study.Disqualifieds,
                    Incompletes = study.Incompletes,
                    ProjectLink = study.ProjectLink,
                    RecordsPendingUpload = study.RecordsPendingUpload
                };

                capiBridge.SendValue(callbackKey, info);
            }
            catch (Exception e)
            {
                CapiTrace.WriteError(e, "Error loading survey info.");
                capiBridge.SendError(callbackKey, "Error loading survey info.");
            }
        }
    }
}
