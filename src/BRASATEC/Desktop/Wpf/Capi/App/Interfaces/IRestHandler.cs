/*
 * Posts to local or remote APIs. The typed calls return an ApiResponse subtype, and the download
 * call returns a NetworkStream. Password validation checking stays on unless the caller turns it
 * off.
 */
using BRASATEC.Desktop.Wpf.Capi.App.Models.Json;
using BRASATEC.Desktop.Wpf.Capi.App.Utils;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BRASATEC.Desktop.Wpf.Capi.App.Interfaces
{
    interface IRestHandler
    {
        Task<TResponse> PostLocalApiCall<TResponse>(string url, IDictionary<string, string> postBody) where TResponse : ApiResponse;
        Task<TResponse> PostApiCall<TRequest, TResponse>(string url, TRequest requestBody, bool checkForPasswordValidation = true)  where TResponse : ApiResponse;
        Task<NetworkStream> PostDownloadCall<TRequest>(string url, TRequest requestBody);
    }
}
