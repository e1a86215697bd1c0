/*
 * Declares the contract for asynchronously filling in a study's respondent counts.
 */
namespace CAPIDesktop.Interfaces
{
    using System.Threading.Tasks;

    using Models.Domain;

    public interface IStudyTransientDataProvider
    {
        Task SetStudyRespondentInfoAsync(Study study);
    }
}
