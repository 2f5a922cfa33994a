/*
 * Hosts ASP.NET applications for an outside caller, each in its own application domain, and routes
 * requests to them by an integer handle. StartHost creates a Host through
 * ApplicationHost.CreateApplicationHost and keeps it in hostList. Later calls look the host up by
 * handle and forward to it across the domain boundary. Construction reads the ASP.NET version from
 * the loaded System.Web module and makes sure the ASP.NET registry keys exist. Handles come from a
 * static counter shared by all instances.
 */
using System;
using Microsoft.Win32;
using System.Collections;
using System.Web.Hosting;
using System.Diagnostics;
using System.Runtime.InteropServices;
using TrafInsp;

namespace TIAspNet
{
	[Guid("6A4D3ED8-C937-3199-B283-130A60E43612")]
	public class AspNetServer : IAspNetServer 
	{
		/// <summary>
		/// Starts at 0 and is incremented before each use, so the first handle is 1 and 0 is never
		/// handed out.
		/// </summary>
		static int lastHostHandle = 0;

		private string _installPath;
		private string aspNetVersion;
		/// <summary>
		/// Holds proxies to Host objects that live in other application domains; FindHost drops any
		/// entry whose access throws.
		/// </summary>
		private ArrayList hostList = new ArrayList();

		public AspNetServer()
		{
			_installPath = GetInstallPathAndConfigureAspNetIfNeeded();
		}

		/// <summary>
		/// Linear search by virtual path. Reading a field of a Host crosses into its domain. If
		/// that throws, for instance after the domain was unloaded, the entry is removed and i
		/// stays unchanged, because the next entry moves into slot i.
		/// </summary>
		private Host FindHost(string	virtualPath)
		{
			int	i=0;
			while (	i	< hostList.Count )
			{
				Host host=(Host)hostList[i];
				try
				{
					if ( host.virtualPath == virtualPath )
						return host;
					i++;
				}
				catch		{hostList.RemoveAt(i);}
			}
			return null;
		}

		/// <summary>
		/// Same search and purge as the lookup by path, keyed by handle instead.
		/// </summary>
		private Host FindHost(int handle)
		{
			int	i=0;
			while (	i	< hostList.Count )
			{
				Host host=(Host) hostList[i];
				try
				{
					if ( host.hostHandle ==handle )
						return host;
					i++;
				}
				catch		{hostList.RemoveAt(i);}
			}
			return null;
		}

		/// <summary>
		/// One host per virtual path: a second call with the same virtual path returns the existing
		/// handle, even if physicalPath differs, and creates no new domain.
		/// </summary>
		public int StartHost(string virtualPath, string physicalPath)
		{
			Host host=FindHost(virtualPath);
			if ( host == null )
			{
				host = (Host)ApplicationHost.CreateApplicationHost(typeof(Host),virtualPath,physicalPath);
				lastHostHandle++;
				host.hostHandle = lastHostHandle;
				host.virtualPath = virtualPath;
				host.physicalPath = physicalPath;
				hostList.Add(host);
			}

			return host.hostHandle;
		}

		public string GetASPNETVer() 
		{
			return aspNetVersion;
		}

		public string GetVer() 
		{
			return Host.VersionString;
		}

		/// <summary>
		/// A null name gives -1 without calling into HttpWorkerRequest.
		/// </summary>
		public int GetKnownHeaderIndex(string name, bool Response)
		{
			if(name==null)
				return -1;

			if(Response)
				return System.Web.HttpWorkerRequest.GetKnownResponseHeaderIndex(name);
			else
				return System.Web.HttpWorkerRequest.GetKnownRequestHeaderIndex(name);
		}

		public string GetKnownHeaderName(int index, bool Response)
		{
			if(Response)
				return System.Web.HttpWorkerRequest.GetKnownResponseHeaderName(index);
			else
				return System.Web.HttpWorkerRequest.GetKnownRequestHeaderName(index);
		}


		public bool SimpleRequest(int _hostHandle, string webPage, string query, out byte[] response)
		{
			Host host=FindHost(_hostHandle);
			if ( host != null )
			{
				host.SimpleRequest(webPage,query,out response);
				return true;
			}
			else
			{
				response = null;
				return false;
			}
		}

		/// <summary>
		/// Returns false only when the handle is unknown. The out values are set first so they are
		/// defined if an exception is thrown before the host fills them. Such an exception is
		/// reported through Error and ErrorInfo and still counts as handled, so the method returns
		/// true.
		/// </summary>
		public bool DoRequest(int _hostHandle, IWWWServSess wwwSess,out string Error, out string ErrorInfo,out bool Aborted, out int ThreadID)
		{
			Error = null;
			ErrorInfo = null;
			Aborted = false;
			ThreadID = 0;

			try
			{
				Host host=FindHost(_hostHandle);
				if ( host != null )
				{
					host.DoRequest(wwwSess,out Error,out ErrorInfo, out Aborted, out ThreadID);
					return true;
				}
				//Host not found
				return false;
			}
			catch(Exception e)
			{
				Error		= e.Message;
				ErrorInfo	= "DoRequest()";
				//Error in the request, but is handled
				return true;
			}
		}

		public bool UnloadHost(int _hostHandle)
		{
			Host host=FindHost(_hostHandle);
			if ( host != null )
			{
				// Removed first: Remove calls the host's Equals, which would enter the unloading domain.
				hostList.Remove(host);
				// Under Mono the domain unloads at once and aborts every thread still in it: a
				// thread of its own makes the call, so the caller's is never one of them.
				System.Threading.Thread unload = new System.Threading.Thread(host.UnloadHost);
				unload.Start();
				// Waits until the host has finished unloading before returning true.
				unload.Join();
				return true;
			}
			else
				//Host not found
				return false;
		}

		public int HostCount()
		{return hostList.Count;}

		/// <summary>
		/// Shuts the application down through the ApplicationManager, using the ID the host
		/// recorded in its own domain. The entry stays in hostList until a FindHost access to it
		/// throws.
		/// </summary>
		public bool Shutdown(int _hostHandle)
		{
			Host host=FindHost(_hostHandle);
			if ( host != null )
			{
				ApplicationManager applicationManager =  ApplicationManager.GetApplicationManager();
				applicationManager.ShutdownApplication(host.applicationID);
				return true;
			}

			return false;
		}

		/// <summary>
		/// hostList is not cleared here; stale entries are purged later by FindHost.
		/// </summary>
		public void ShutdownAll()
		{
			ApplicationManager applicationManager = ApplicationManager.GetApplicationManager();
			applicationManager.ShutdownAll();
		}

		private string GetInstallPathAndConfigureAspNetIfNeeded()
		{
			RegistryKey	netRootLMKey=null;
			RegistryKey	netCurrentVersionLMKey=null;
			RegistryKey	dotNetLMKey=null;
			string		path		=null;

			try
			{
				//Get ASPNET Version
				FileVersionInfo info = System.Diagnostics.FileVersionInfo.GetVersionInfo(typeof(System.Web.HttpRuntime).Module.FullyQualifiedName);//system.web.dll
				aspNetVersion =	string.Format("{0}.{1}.{2}.{3}",
							info.FileMajorPart,
							info.FileMinorPart,
							info.FileBuildPart,
							info.FilePrivatePart);

				//Get ASPNET path
				string currentVersion	=	"Software\\Microsoft\\ASP.NET\\"+aspNetVersion;
				if ( !aspNetVersion.EndsWith(".0") )
					currentVersion	=currentVersion.Substring(0,currentVersion.LastIndexOf('.')+1)+"0";
				netCurrentVersionLMKey = Registry.LocalMachine.OpenSubKey(currentVersion);
				if ( netCurrentVersionLMKey != null )
				{
					path = (string)netCurrentVersionLMKey.GetValue("Path");
				}
				else
				{
					//Create registry keys if needed
					netRootLMKey = Registry.LocalMachine.OpenSubKey("Software\\Microsoft\\ASP.NET");

					if ( netRootLMKey == null )
					{
						netRootLMKey = Registry.LocalMachine.CreateSubKey("Software\\Microsoft\\ASP.NET");
						netRootLMKey.SetValue("RootVer",aspNetVersion);
					}

					//Get .NET install path
					string vs	=	"v"+aspNetVersion.Substring(0,aspNetVersion.LastIndexOf('.'));

					dotNetLMKey=Registry.LocalMachine.OpenSubKey("Software\\Microsoft\\.NETFramework");
					// Drops a trailing backslash so the join below puts exactly one backslash
					// between the root and the version folder.
					string netRootPath = (string)dotNetLMKey.GetValue("InstallRoot");	//is with '\' on end
					if ( netRootPath.EndsWith("\\") )
						netRootPath = netRootPath.Substring(0,netRootPath.Length-1);

					//Create ASP.NET/Vx.x.x/ Path
					netCurrentVersionLMKey = Registry.LocalMachine.CreateSubKey(currentVersion);
					path	 = netRootPath+"\\"+vs;
					netCurrentVersionLMKey.SetValue("Path",path);
					netCurrentVersionLMKey.SetValue("DllFullPath",path+"\\aspnet_isapi.dll");
				}
			}
			catch
			{
			}
			finally
			{
				if ( netCurrentVersionLMKey != null ) netCurrentVersionLMKey.Close();
				if ( netRootLMKey != null ) netRootLMKey.Close();
				if ( dotNetLMKey != null ) dotNetLMKey.Close();
			}

			return path;
		}
	}


}
