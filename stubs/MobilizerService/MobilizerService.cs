// Stand-in for the Mobilizer web service, the REST service Tunnelizer logs in to and polls for
// tunnel requests (see Tunnelizer.RestClientMobilizerService for the calls). It listens on
// 127.0.0.1. Accounts and their tunnel requests come from a JSON settings file that is read again
// on every call, so editing the file adds or drops requests. Each fulfilment is recorded with its
// remote host and port, printed, and listed with the requests at GET /.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace MobilizerService
{
	public class MobilizerService : IDisposable
	{
		private readonly string settingsPath;
		private readonly HttpListener listener = new HttpListener();

		public MobilizerService(string settingsPath, string url)
		{
			this.settingsPath = settingsPath;
			listener.Prefixes.Add(url.TrimEnd('/') + "/");
		}

		// "e-mail #id" -> {"remote_host": ..., "remote_port_number": ...}
		public ConcurrentDictionary<string, JObject> Fulfilments { get; } = new ConcurrentDictionary<string, JObject>();

		public static void Main(string[] args)
		{
			var settings = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "mobilizer.json");
			var url = args.Length > 1 ? args[1] : "http://127.0.0.1:8090/";
			var service = new MobilizerService(settings, url);
			service.Start();
			Console.WriteLine("Mobilizer service stand-in on {0}, settings {1}", url, settings);
			Thread.Sleep(Timeout.Infinite);
		}

		public void Start()
		{
			listener.Start();
			new Thread(Serve) { IsBackground = true }.Start();
		}

		public void Dispose()
		{
			listener.Close();
		}

		private void Serve()
		{
			while (true)
			{
				HttpListenerContext context;
				try
				{
					context = listener.GetContext();
				}
				catch (Exception)
				{
					return;
				}
				Task.Run(() => Handle(context));
			}
		}

		private void Handle(HttpListenerContext context)
		{
			var status = 200;
			string body;
			try
			{
				body = Answer(context.Request, ref status);
			}
			catch (Exception ex)
			{
				status = 500;
				body = Error(ex.Message);
			}
			var bytes = Encoding.UTF8.GetBytes(body);
			context.Response.StatusCode = status;
			context.Response.ContentType = body.StartsWith("{") || body.StartsWith("[") ? "application/json" : "text/plain";
			context.Response.OutputStream.Write(bytes, 0, bytes.Length);
			context.Response.Close();
		}

		private string Answer(HttpListenerRequest request, ref int status)
		{
			var path = request.Url.AbsolutePath.TrimEnd('/');
			var settings = JObject.Parse(File.ReadAllText(settingsPath));
			if (path == "")
				return Report(settings);

			var account = FindAccount(settings, request.Headers["Authorization"]);
			if (account == null)
			{
				status = 401;
				return Error("Incorrect email address or password");
			}
			var email = (string)account["email"];
			var requests = (JArray)account["tunnel_requests"] ?? new JArray();

			if (request.HttpMethod == "POST" && path == "/api/authenticate")
				return new JObject { { "token", Guid.NewGuid().ToString() } }.ToString();
			if (request.HttpMethod == "GET" && path == "/api/tunnel_requests")
				return requests.ToString();
			if (request.HttpMethod == "PUT" && path.StartsWith("/api/tunnel_requests/"))
			{
				var id = path.Substring("/api/tunnel_requests/".Length);
				if (!requests.Any(r => (string)r["id"] == id))
				{
					status = 404;
					return Error("No tunnel request " + id);
				}
				JObject fulfilment;
				using (var reader = new StreamReader(request.InputStream))
					fulfilment = JObject.Parse(reader.ReadToEnd());
				Fulfilments[email + " #" + id] = fulfilment;
				Console.WriteLine("{0} #{1} fulfilled: {2}:{3}", email, id, fulfilment["remote_host"], fulfilment["remote_port_number"]);
				status = 204;
				return string.Empty;
			}
			status = 404;
			return Error("No such call: " + request.HttpMethod + " " + path);
		}

		private static JToken FindAccount(JObject settings, string authorization)
		{
			if (authorization == null || !authorization.StartsWith("Basic "))
				return null;
			var credentials = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6))).Split(new[] { ':' }, 2);
			return settings["accounts"].FirstOrDefault(a => (string)a["email"] == credentials[0] && (string)a["password"] == credentials.Last());
		}

		private string Report(JObject settings)
		{
			var text = new StringBuilder();
			foreach (var account in settings["accounts"])
				foreach (var request in (JArray)account["tunnel_requests"] ?? new JArray())
				{
					JObject fulfilment;
					Fulfilments.TryGetValue(account["email"] + " #" + request["id"], out fulfilment);
					text.AppendFormat("{0} #{1} {2}:{3} via {4}:{5} -> {6}\n", account["email"], request["id"], request["local_host"], request["local_port_number"],
						request["ProxyServer"]["Host"], request["ProxyServer"]["PortNumber"],
						fulfilment == null ? "pending" : fulfilment["remote_host"] + ":" + fulfilment["remote_port_number"]);
				}
			return text.ToString();
		}

		private static string Error(string message)
		{
			return new JObject { { "error", message } }.ToString();
		}
	}
}
