// Stand-in for the gateway's web server session: one HTTP request that HttpListener took, handed to
// DoRequest as IWWWServSess and called back from the host's AppDomain.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using TIAspNet;
using TrafInsp;

namespace Gateway
{
	public class GatewaySession : MarshalByRefObject, IWWWServSess
	{
		readonly IAspNetServer server;
		readonly HttpListenerRequest request;
		readonly HttpListenerResponse response;
		readonly string folder;
		readonly string menu;
		readonly byte[] body;
		readonly List<string> unknownHeaders;
		readonly GatewayUser user;

		public GatewaySession(IAspNetServer server, HttpListenerContext context, string folder, string menu)
		{
			this.server = server;
			request = context.Request;
			response = context.Response;
			this.folder = folder;
			this.menu = menu;
			MemoryStream ms = new MemoryStream();
			request.InputStream.CopyTo(ms);
			body = ms.ToArray();
			unknownHeaders = request.Headers.AllKeys.Where(name => server.GetKnownHeaderIndex(name, false) < 0).ToList();
			user = GatewayUser.For(BasicUserName(request.Headers["Authorization"]));
		}

		static string BasicUserName(string authorization)
		{
			if (authorization == null || !authorization.StartsWith("Basic "))
				return "";
			string credentials = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6)));
			return credentials.Split(':')[0];
		}

		public string GetProtocol() { return request.Url.Scheme; }
		public bool IsSecure() { return request.IsSecureConnection; }
		public string GetUriPath() { return Uri.UnescapeDataString(request.Url.AbsolutePath); }
		public string GetQueryString() { return request.Url.Query.TrimStart('?'); }
		public byte[] GetQueryStringRawBytes() { return Encoding.UTF8.GetBytes(GetQueryString()); }
		public string GetRawUrl() { return request.RawUrl; }
		public string GetHttpVerbName() { return request.HttpMethod; }
		public string GetHttpVersion() { return "HTTP/" + request.ProtocolVersion; }
		public string GetRemoteAddress() { return request.RemoteEndPoint.Address.ToString(); }
		public int GetRemotePort() { return request.RemoteEndPoint.Port; }
		public string GetRemoteName() { return GetRemoteAddress(); }
		public string GetLocalAddress() { return request.LocalEndPoint.Address.ToString(); }
		public int GetLocalPort() { return request.LocalEndPoint.Port; }
		public string GetServerName() { return request.Url.Host; }
		public string GetFilePath() { return GetUriPath(); }
		public string GetFilePathTranslated() { return MapPath(GetFilePath()); }
		public string GetPathInfo() { return ""; }
		public string GetAppPath() { return "/"; }
		public string GetAppPathTranslated() { return folder + Path.DirectorySeparatorChar; }
		public byte[] GetPreloadedEntityBody() { return body; }
		public bool IsEntireEntityBodyIsPreloaded() { return true; }
		public int ReadEntityBody(byte[] buffer, int size) { return 0; }

		public string GetKnownRequestHeader(int index) { return request.Headers[server.GetKnownHeaderName(index, false)]; }
		public string GetUnknownRequestHeader(string name) { return request.Headers[name]; }

		public bool GetUnknownRequestHeaders(int index, out string name, out string value)
		{
			name = index < unknownHeaders.Count ? unknownHeaders[index] : null;
			value = name == null ? null : request.Headers[name];
			return name != null;
		}

		public int GetUnknownRequestHeadersCount() { return unknownHeaders.Count; }

		public string GetAllRawHeaders()
		{
			return string.Concat(request.Headers.AllKeys.Select(name => name + ": " + request.Headers[name] + "\r\n"));
		}

		/// <summary>The application's virtual path is "/", so a virtual path maps below the folder.</summary>
		public string MapPath(string path)
		{
			return Path.Combine(folder, path.TrimStart('/').Replace('/', Path.DirectorySeparatorChar));
		}

		public string GetServerVariable(string name)
		{
			switch (name)
			{
				case "TI_ROOT_PATH": return AppDomain.CurrentDomain.BaseDirectory;
				case "TI_SERVER_NAME": return Environment.MachineName;
				case "TI_VIEW_ALL_USER_SESS": return user.Elevated ? "1" : "0";
				case "TI_EXT_REQ": return IPAddress.IsLoopback(request.RemoteEndPoint.Address) ? "0" : "1";
				default: return null;
			}
		}

		public void SendStatus(int statusCode, string statusDescription)
		{
			response.StatusCode = statusCode;
			response.StatusDescription = statusDescription;
		}

		public void SendKnownResponseHeader(int index, string value) { SendUnknownResponseHeader(server.GetKnownHeaderName(index, true), value); }

		public void SendUnknownResponseHeader(string name, string value)
		{
			switch (name)
			{
				case "Content-Length": response.ContentLength64 = long.Parse(value); break;
				case "Content-Type": response.ContentType = value; break;
				default: response.AppendHeader(name, value); break;
			}
		}

		public void SendCalculatedContentLength(int contentLength) { response.ContentLength64 = contentLength; }
		public void SendResponseFromMemory(byte[] data, int length) { response.OutputStream.Write(data, 0, length); }
		public void CloseRequest() { response.Close(); }
		public void FlushResponse(bool finalFlush) { response.OutputStream.Flush(); }

		public ITrafInspAdmin RequestAPI(int ThreadID) { return user; }
		public void Logoff(bool PromptReq) { user.Logoff(); }
		public void ElevatePerm(IPermissions Perm) { ((GatewayUser)Perm).Elevated = true; }
		public bool TraceEnabled() { return true; }
		public void Trace(string trace, int ThreadID) { Console.WriteLine("[{0}] {1}", ThreadID, trace); }

		public void SessAddObject(string name, byte[] data) { user.SessAddObject(name, data); }
		public bool SessGetObject(string name, out byte[] data) { return user.SessGetObject(name, out data); }
		public void SessRemoveObject(string name) { user.SessRemoveObject(name); }
		public void SessClearAllObjects() { user.SessClearAllObjects(); }

		public string GetPluginPortalMenu() { return menu; }
	}
}
