// Stand-in for the Gardalia backup server: runs Server on 127.0.0.1 until stopped.
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace GardaliaServer
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
			string data = Path.Combine(home, ".gardalia-server", "accounts.json");
			string certificate = Environment.GetEnvironmentVariable("GARDALIA_SERVER_CERT") ?? "/etc/gardalia-server/server.pfx";
			for (int i = 0; i + 1 < args.Length; i += 2)
			{
				if (args[i] == "--data")
					data = args[i + 1];
				else if (args[i] == "--cert")
					certificate = args[i + 1];
			}
			if (!File.Exists(data))
			{
				// The first run starts from the sample accounts shipped beside the program.
				Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(data)));
				File.Copy(Path.Combine(AppContext.BaseDirectory, "accounts.json"), data);
			}

			using (new Server(IPAddress.Loopback, data, certificate))
			{
				Console.WriteLine("Gardalia server stand-in on 127.0.0.1:{0} (TLS) and :{1}, data {2}", Server.SslPort, Server.GardaliaPort, data);
				Thread.Sleep(Timeout.Infinite);
			}
			return 0;
		}
	}
}
