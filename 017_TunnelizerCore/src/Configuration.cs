/*
 * Holds the client settings: polling defaults to five seconds, and the service base URL comes from
 * the MOBILIZER_SERVICE_URL environment variable, else a fixed fallback.
 */
using System;

namespace Tunnelizer.Core
{
	public class Configuration
	{
		public Configuration()
		{
			PollingRate = TimeSpan.FromSeconds(5);
			MobilizerRestServiceBaseUrl = Environment.GetEnvironmentVariable("MOBILIZER_SERVICE_URL") ?? "https://app.tunnel-service.example";
		}

		public TimeSpan PollingRate { get; set; }
		public string MobilizerRestServiceBaseUrl { get; set; }
	}
}
