/*
 * Study request whose only addition is the constant action "study_list_files".
 */
namespace BRASATEC.Desktop.Wpf.Capi.App.Models.Json
{
    using Newtonsoft.Json;
    using System.Diagnostics.CodeAnalysis;

    [ExcludeFromCodeCoverage]
    internal class StudyListFilesApiRequest : StudyApiRequest
    {
        public override string Action { get; } = "study_list_files";
    }
}
