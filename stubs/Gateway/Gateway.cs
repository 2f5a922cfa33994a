// Stand-in for the gateway, the native web server that loads this library: it creates
// AspNetServer, starts a host for one application folder and hands each HTTP request that
// HttpListener takes on 127.0.0.1 to DoRequest as a GatewaySession.
using System;
using System.IO;
using System.Net;
using System.Threading;
using TIAspNet;

namespace Gateway
{
	public static class Gateway
	{
		// Gateway.exe [folder (example)] [port (8080)] [plugin portal menu]
		public static void Main(string[] args)
		{
			string folder = Path.GetFullPath(args.Length > 0 ? args[0] : "example");
			int port = args.Length > 1 ? int.Parse(args[1]) : 8080;
			string menu = args.Length > 2 ? args[2] : "";

			IAspNetServer server = new AspNetServer();
			int handle = StartHost(server, folder);
			Console.WriteLine("TIAspNet {0}, ASP.NET {1}", server.GetVer(), server.GetASPNETVer());

			HttpListener listener = new HttpListener();
			listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
			listener.Start();
			Console.WriteLine("Serving {0} at http://127.0.0.1:{1}/", folder, port);
			while (true)
			{
				HttpListenerContext context = listener.GetContext();
				ThreadPool.QueueUserWorkItem(delegate { Serve(server, handle, context, folder, menu); });
			}
		}

		/// <summary>Puts the library into the folder's bin/, where the host's AppDomain loads it, and starts the host.</summary>
		public static int StartHost(IAspNetServer server, string folder)
		{
			Directory.CreateDirectory(Path.Combine(folder, "bin"));
			File.Copy(typeof(AspNetServer).Assembly.Location, Path.Combine(folder, "bin", "TIAspNet.dll"), true);
			return server.StartHost("/", folder);
		}

		static void Serve(IAspNetServer server, int handle, HttpListenerContext context, string folder, string menu)
		{
			string error, errorInfo;
			bool aborted;
			int threadID;
			bool found = server.DoRequest(handle, new GatewaySession(server, context, folder, menu),
				out error, out errorInfo, out aborted, out threadID);
			if (!found || error != null || aborted)
				Console.WriteLine("DoRequest {0} {1}: found {2}, Error {3}, ErrorInfo {4}, Aborted {5}",
					context.Request.HttpMethod, context.Request.RawUrl, found, error, errorInfo, aborted);
			try { context.Response.Close(); }
			catch (ObjectDisposedException) { }
		}
	}
}
