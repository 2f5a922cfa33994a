using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using TIAspNet;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Runs requests the way the gateway stand-in joins them: an HTTP request that HttpListener takes
/// goes to AspNetServer.DoRequest as a GatewaySession, and the client reads what came back.
/// The application is example/ with the tests' pages beside it.
/// </summary>
static class Web
{
	public static readonly IAspNetServer Server = new AspNetServer();
	public static readonly string Folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app");
	static readonly HttpListener listener = Listen();
	static string prefix;

	static Web()
	{
		Gateway.Gateway.StartHost(Server, Folder);
	}

	static HttpListener Listen()
	{
		// Ports are tried from 18080 upward until Start succeeds. Start throws
		// HttpListenerException for a port that is taken. The loop has no upper bound.
		for (int port = 18080; ; port++)
		{
			HttpListener l = new HttpListener();
			l.Prefixes.Add(prefix = "http://127.0.0.1:" + port + "/");
			try { l.Start(); return l; }
			catch (HttpListenerException) { }
		}
	}

	/// <summary>The handle of the application's host, started again after a test unloaded it.</summary>
	public static int Handle { get { return Server.StartHost("/", Folder); } }

	public class Result
	{
		public bool Found, Aborted;
		public string Error, ErrorInfo, Body;
		public int ThreadID, Status;
		public WebHeaderCollection Headers;
	}

	public static Result Send(string pathAndQuery, string user = null, string body = null, params string[] headers)
	{
		return Send(Handle, pathAndQuery, user, body, headers);
	}

	public static Result Send(int handle, string pathAndQuery, string user = null, string body = null, params string[] headers)
	{
		HttpWebRequest request = (HttpWebRequest)WebRequest.Create(prefix + pathAndQuery);
		request.Proxy = null;
		request.KeepAlive = false;
		if (user != null)
			request.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":x"));
		for (int i = 0; i < headers.Length; i += 2)
			request.Headers[headers[i]] = headers[i + 1];
		// The client runs on its own task because GetContext below blocks until that request
		// arrives; on one thread each side would wait for the other.
		Task<HttpWebResponse> client = Task.Run(() =>
		{
			if (body != null)
			{
				request.Method = "POST";
				request.ContentType = "application/x-www-form-urlencoded";
				using (Stream s = request.GetRequestStream()) s.Write(Encoding.UTF8.GetBytes(body), 0, body.Length);
			}
			// Error statuses raise WebException, whose Response still carries the status, headers
			// and body. It is null when no response came back.
			try { return (HttpWebResponse)request.GetResponse(); }
			catch (WebException e) { return (HttpWebResponse)e.Response; }
		});

		HttpListenerContext context = listener.GetContext();
		Result r = new Result();
		r.Found = Server.DoRequest(handle, new Gateway.GatewaySession(Server, context, Folder, "menu"),
			out r.Error, out r.ErrorInfo, out r.Aborted, out r.ThreadID);
		// Closing the response lets the client's GetResponse finish. The exception is ignored for
		// a response that is already disposed.
		try { context.Response.Close(); }
		catch (ObjectDisposedException) { }

		HttpWebResponse response = client.Result;
		if (response != null)
		{
			r.Status = (int)response.StatusCode;
			r.Headers = response.Headers;
			// Trim strips the whitespace that surrounds the page's output, so tests can compare
			// bodies exactly.
			using (StreamReader reader = new StreamReader(response.GetResponseStream())) r.Body = reader.ReadToEnd().Trim();
		}
		return r;
	}
}
