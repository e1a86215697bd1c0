// Stand-in for the maker's BRASATEC.Web.VersionChecker.DesktopClient.Core: asks the version checker over HTTP.
using System;
using System.Net.Http;
using System.Threading.Tasks;
using BRASATEC.Web.VersionChecker.DesktopClient.Abstractions;
using Newtonsoft.Json;

namespace BRASATEC.Web.VersionChecker.DesktopClient.Core
{
	public class VersionCheckerClient
	{
		private readonly HttpClient _client;

		/// <param name="client">Its BaseAddress is the version checker's base URL.</param>
		public VersionCheckerClient(HttpClient client)
		{
			_client = client;
		}

		/// <summary>
		/// GET versions/check?appId=ID&amp;version=CURRENT; the server answers the latest version as JSON,
		/// or an error status with the reason as text.
		/// </summary>
		public async Task<UpdateCheckResponse> CheckForUpdateAsync(string appId, Version current)
		{
			using (var response = await _client.GetAsync($"versions/check?appId={Uri.EscapeDataString(appId)}&version={current}"))
			{
				var text = await response.Content.ReadAsStringAsync();
				if (!response.IsSuccessStatusCode)
					return new UpdateCheckResponse { Message = $"{(int)response.StatusCode} {response.ReasonPhrase}: {text}" };

				return new UpdateCheckResponse { Successful = true, Model = JsonConvert.DeserializeObject<UpdateCheck>(text) };
			}
		}
	}
}
