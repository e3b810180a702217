/*
 * Gives Velopack's HTTP downloads a client from the host's IHttpClientFactory, then adds the user
 * agent, request headers and timeout.
 */
using System.Net.Http;
using Velopack.Sources;

namespace Ixvidor.Updater.Velopack;

internal sealed class VelopackHttpDownloader(IHttpClientFactory clients) :
	HttpClientFileDownloader
{
	internal const string ClientName = "Ixvidor.Updater.Velopack";

	protected override HttpClient CreateHttpClient(
		IDictionary<string, string> headers, double timeout)
	{
		HttpClient client = clients.CreateClient(ClientName);
		try
		{
			client.DefaultRequestHeaders.UserAgent.Add(UserAgent);
			if (headers is not null)
			{
				foreach (KeyValuePair<string, string> header in headers)
				{
					// Removing the header first makes it replace any default of the same name
					// instead of adding a second value.
					client.DefaultRequestHeaders.Remove(header.Key);
					client.DefaultRequestHeaders.Add(header.Key, header.Value);
				}
			}
			// The timeout argument is taken in minutes.
			client.Timeout = TimeSpan.FromMinutes(timeout);
			return client;
		}
		catch
		{
			client.Dispose();
			throw;
		}
	}
}
