/*
 * Answers two study requests by callback key, and both load the study through the data layer with
 * the shared context. One hands the study to the bridge to launch and then signals completion. The
 * other copies the study's counts and link into a SurveyInfo and sends it.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using BRASATEC.Desktop.Wpf.Capi.App.Interfaces;
using BRASATEC.Desktop.Wpf.Capi.App.Models.Json;
using BRASATEC.Desktop.Wpf.Capi.App.Utils;

namespace BRASATEC.Desktop.Wpf.Capi.App.Tasks
{
    [ExcludeFromCodeCoverage]
    class StudyTasks : IStudyTasks
    {
        private readonly ICapiDal _capiDal;
        private readonly ICapiBridge _capiBridge;
        private readonly IContext _context;
        
        public StudyTasks(ICapiDal capiDal, ICapiBridge capiBridge, IContext context)
        {
            _capiDal = capiDal;
            _capiBridge = capiBridge;
            _context = context;
        }

        /// <summary>
        /// This consists of asking Perl to run the study.
        /// </summary>
        public async Task RunSurvey(string callbackKey, string studyId)
        {
            var study = await _capiDal.GetStudyAsync(studyId, _context).ConfigureAwait(false);
            // The empty success value is sent only after LaunchStudy returns; this method has no
            // try/catch, so a failing lookup or launch ends as a faulted task rather than an error
            // callback.
            _capiBridge.LaunchStudy(study);

            _capiBridge.SendValue(callbackKey, new { });
        }

        public async Task GetSurveyInfo(string callbackKey, string studyId)
        {
            // Any failure, including a lookup that throws, is logged and reported with a fixed
            // message.
            try
            {
                var study = await _capiDal.GetStudyAsync(studyId, _context).ConfigureAwait(false);
                var result = new SurveyInfo()
                {
                    Id = study.Id,
                    Name = study.StudyName,
                    Completes = study.Completes,
                    Disqualified = study.Disqualifieds,
                    Incompletes = study.Incompletes,
                    ProjectLink = study.ProjectLink,
                    RecordsPendingUpload = study.RecordsPendingUpload,
                };
                _capiBridge.SendValue(callbackKey, result);
            }
            catch (Exception ex)
            {
                CapiTrace.WriteError(ex, "Error loading survey info.");
                _capiBridge.SendError(callbackKey, "Error loading survey info.");
            }
        }
    }
}
