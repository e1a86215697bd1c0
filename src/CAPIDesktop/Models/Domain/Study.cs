/*
 * Holds one locally stored survey's project link, local paths and links, admin credentials, last
 * sync time and response counts.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace CAPIDesktop.Models.Domain
{
    [ExcludeFromCodeCoverage]
    public class Study
    {
        /// <summary>
        /// Each new Study gets a fresh GUID string as its Id, which the public setter can later
        /// overwrite.
        /// </summary>
        public Study()
        {
            Id = Guid.NewGuid().ToString();
        }
        public string Id { get; set; }
        public string ProjectLink { get; set; }
        public string ProjectName { get; set; }
        public string StudyServerPath { get; set; }
        public string StudyName { get; set; }
        public long LastSync { get; set; }
        public bool ShouldApplyChanges { get; set; }
        public int Completes { get; set; }
        public int Disqualifieds { get; set; }
        public int Incompletes { get; set; }
        public int RecordsPendingUpload { get; set; }
        public string LocalPath { get; set; }
        public string LocalLaunchSurveyLink { get; set; }
        public string LocalAdminLink { get; set; }
        public string AdminUsername { get; set; }
        public string AdminPassword { get; set; }
        public Version SurveyPerlFilesVersion { get; set; }
    }
}
