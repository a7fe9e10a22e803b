// Stand-in for the Zander management server: runs ZanderStandIn until it is stopped (Ctrl+C,
// SIGTERM). Arguments: [--data ZanderServer.xml] [--address 127.0.0.1] [--port 9502] [--discovery-port 9503]
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace ZanderServer
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			string data = Path.Combine(AppContext.BaseDirectory, "ZanderServer.xml");
			var address = IPAddress.Loopback;
			int port = 9502;
			int discoveryPort = 9503;
			for (int i = 0; i + 1 < args.Length; i += 2)
			{
				switch (args[i])
				{
					case "--data": data = args[i + 1]; break;
					case "--address": address = IPAddress.Parse(args[i + 1]); break;
					case "--port": port = int.Parse(args[i + 1]); break;
					case "--discovery-port": discoveryPort = int.Parse(args[i + 1]); break;
					default: Console.Error.WriteLine("unknown argument: {0}", args[i]); return 2;
				}
			}

			using (var stopped = new ManualResetEvent(false))
			using (var server = new ZanderStandIn(data, address, port, discoveryPort))
			{
				Console.CancelKeyPress += (s, e) => { e.Cancel = true; stopped.Set(); };
				AppDomain.CurrentDomain.ProcessExit += (s, e) => stopped.Set();
				server.Start();
				Console.WriteLine("Zander server stand-in listening on {0}:{1} (discovery UDP {2})", address, server.Port, discoveryPort);
				stopped.WaitOne();
			}
			return 0;
		}
	}
}
