/*
 * Study request whose only addition is the constant action "study_info_sync".
 */
namespace BRASATEC.Desktop.Wpf.Capi.App.Models.Json
{
    using Newtonsoft.Json;
    using System.Diagnostics.CodeAnalysis;

    [ExcludeFromCodeCoverage]
    internal class StudyInfoSyncApiRequest : StudyApiRequest
    {
        public override string Action { get; } = "study_info_sync";
    }
}
