using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Tunnelizer.Core;

namespace Tunnelizer.RestClientMobilizerService
{
	// Client of the Mobilizer REST web service. Every call carries the account's e-mail address and
	// password (HTTP basic authentication):
	//   POST /api/authenticate                        -> {"token": ...}
	//   GET  /api/tunnel_requests?active_ids=1,2      -> [TunnelRequest, ...]
	//   PUT  /api/tunnel_requests/{id}                <- {"remote_host": ..., "remote_port_number": ...}
	//   GET  /api/version                             -> {"version": ...}
	// A refused call answers {"error": message}.
	public class RestClientMobilizerService : IMobilizerService
	{
		private readonly HttpClient client = new HttpClient();
		private readonly string baseUrl;

		public RestClientMobilizerService(string baseUrl)
		{
			this.baseUrl = baseUrl.TrimEnd('/');
		}

		public string Authenticate(string emailAddress, string password)
		{
			return (string)JObject.Parse(Send(HttpMethod.Post, "/api/authenticate", emailAddress, password, null))["token"];
		}

		public IEnumerable<TunnelRequest> GetTunnelRequests(string emailAddress, string password, int[] activeTunnelRequestIds)
		{
			var json = Send(HttpMethod.Get, "/api/tunnel_requests?active_ids=" + string.Join(",", activeTunnelRequestIds), emailAddress, password, null);
			return JsonConvert.DeserializeObject<List<TunnelRequest>>(json, new JsonSerializerSettings { ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor });
		}

		public void FulfillTunnelRequest(string emailAddress, string password, ReverseTunnel tunnel)
		{
			var body = new JObject { { "remote_host", tunnel.RemoteHost }, { "remote_port_number", tunnel.RemotePortNumber } };
			Send(HttpMethod.Put, "/api/tunnel_requests/" + tunnel.TunnelRequestId, emailAddress, password, body.ToString());
		}

		public string GetVersion()
		{
			return (string)JObject.Parse(Send(HttpMethod.Get, "/api/version", null, null, null))["version"];
		}

		private string Send(HttpMethod method, string path, string emailAddress, string password, string json)
		{
			var request = new HttpRequestMessage(method, baseUrl + path);
			if (emailAddress != null)
				request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(emailAddress + ":" + password)));
			if (json != null)
				request.Content = new StringContent(json, Encoding.UTF8, "application/json");

			using (var response = client.Send(request))
			using (var reader = new StreamReader(response.Content.ReadAsStream()))
			{
				var text = reader.ReadToEnd();
				if (response.IsSuccessStatusCode)
					return text;

				var message = string.Format("{0} {1}", (int)response.StatusCode, response.ReasonPhrase);
				if (text.StartsWith("{"))
					message = (string)JObject.Parse(text)["error"] ?? message;
				if (response.StatusCode == HttpStatusCode.Unauthorized)
					throw new SecurityException(message);
				throw new HttpRequestException(message);
			}
		}
	}
}
