/*
 * Runs inside the application domain that ApplicationHost creates for one virtual path. As a
 * MarshalByRefObject, it is driven through a proxy by AspNetServer. Requests pass through
 * HttpRuntime in one of two ways: as simple in-memory page calls, or as Request objects tracked in
 * requestList. UnloadHost uses that list to abort work still in flight before it unloads the
 * domain.
 */
using System;
using System.IO;
using System.Collections;
using System.Security.Principal;
using System.Runtime.Serialization.Formatters.Binary;
using System.Web.Hosting;
using TrafInsp;

namespace TIAspNet
{
	public sealed partial class Host : MarshalByRefObject
	{
		public int		hostHandle;
		public string	virtualPath;
		public string	physicalPath;
		public string	applicationID;

		public static string	VersionString=typeof(Host).Assembly.GetName().Version.ToString();

		private ArrayList		requestList=new ArrayList();

		public Host()
		{
			// Runs in the new domain, so this records that application's ID for a later shutdown.
			applicationID	= HostingEnvironment.ApplicationID;
		}

		public bool IsHosted()
		{
			return HostingEnvironment.IsHosted;
		}

		public void SimpleRequest(string webPage, string query, out byte[] response)
		{
			// Execute the request.  All output is written
			// to the memory buffer.

			MemoryStream ms=new MemoryStream();
			StreamWriter wr=new StreamWriter(ms);

			SimpleWorkerRequest workRequest = new SimpleWorkerRequest(webPage,query, wr);
			System.Web.HttpRuntime.ProcessRequest(workRequest);

			// Flushes the writer before copying; without it, buffered output would be missing from
			// the array.
			wr.Flush();
			response=ms.ToArray();
		}

		public void DoRequest(
			IWWWServSess wwwSess,
			out string	 Error,
			out string	 ErrorInfo,
			out bool	 Aborted,
			out int		 ThreadID)
		{
			Request request=new Request(this,wwwSess);

			// The request is tracked while it is processed so UnloadHost can abort it. The finally
			// removes it even when Process throws.
			lock(requestList)
			{requestList.Add(request);}

			try
			{
				request.Process(out Aborted,out ThreadID);
			}
			finally
			{
				lock(requestList)
				{requestList.Remove(request);}
			}
			Error		= request.Error;
			ErrorInfo	= request.ErrorInfo;
		}

		public void UnloadHost()
		{
			lock(requestList)
			{
				foreach(Request request in requestList)
				{
					try
					{	request.Abort();}
					catch
					{	// ignored
					}
				}
			}
			// Mono unloads the domain at once: the aborted requests leave DoRequest first.
			for (int i = 0; i < 500 && requestList.Count > 0; i++)
				System.Threading.Thread.Sleep(10);
			// Runs after at most 500 waits of 10 ms, about 5 seconds, even if requests remain in
			// the list.
			System.Web.HttpRuntime.UnloadAppDomain();
		}
	}
}
