/*
 * Tests AspNetServer's host lifecycle, its offline SimpleRequest path, its version strings and its
 * known-header tables, all against the shared server and application folder that Web sets up. The
 * first test unloads the host that Web.Handle returned. Later tests still get a live host because
 * every read of Web.Handle calls StartHost again.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using TIAspNet;
using Xunit;

public class HostTests
{
	[Fact]
	public async Task OneHostPerVirtualPathAndUnloadHostAbortsItsRequestsAndDropsIt()
	{
		// Reading Web.Handle starts the host again if an earlier test unloaded it, so the count
		// taken next already includes this host.
		int handle = Web.Handle;
		int count = Web.Server.HostCount();
		// A second StartHost for the same virtual path must hand back the existing handle and
		// leave the host count unchanged.
		Assert.Equal(handle, Web.Server.StartHost("/", Web.Folder));
		Assert.Equal(count, Web.Server.HostCount());

		// The wait loop ends once this flag file exists or the request has already finished, so
		// the unload happens while the page is running. Deleting the file first stops a flag left
		// by an earlier run from ending the wait at once.
		string flag = Path.Combine(Web.Folder, "sleeping");
		File.Delete(flag);
		Task<Web.Result> sleeping = Task.Run(() => Web.Send(handle, "sleep.aspx"));
		while (!File.Exists(flag) && !sleeping.IsCompleted)
			Thread.Sleep(50);

		// Unloading a host mid-request aborts that request: DoRequest still reports Found, but
		// with Aborted set, and the host count drops by one.
		Assert.True(Web.Server.UnloadHost(handle));
		Web.Result r = await sleeping;
		Assert.True(r.Found);
		Assert.True(r.Aborted);
		Assert.Equal(count - 1, Web.Server.HostCount());
		// After the unload the handle belongs to no host, so a request to it is not found and both
		// UnloadHost and Shutdown return false.
		Assert.False(Web.Send(handle, "echo.aspx").Found);
		Assert.False(Web.Server.UnloadHost(handle));
		Assert.False(Web.Server.Shutdown(handle));
		Web.Server.ShutdownAll();
	}

	[Fact]
	public void SimpleRequestRunsThePage()
	{
		// TIIdentityModule needs a gateway request, so this application has none.
		string dir = Path.Combine(Path.GetTempPath(), "tiaspnet-" + Guid.NewGuid().ToString("N"));
		// The host's AppDomain loads the library from the application's bin folder, so it is
		// copied there first, as Gateway.StartHost does.
		Directory.CreateDirectory(Path.Combine(dir, "bin"));
		File.Copy(typeof(AspNetServer).Assembly.Location, Path.Combine(dir, "bin", "TIAspNet.dll"));
		File.Copy(Path.Combine(Web.Folder, "echo.aspx"), Path.Combine(dir, "echo.aspx"));

		byte[] response;
		// The echo page's output carries the verb, the virtual path under /simple and the value of
		// q. A handle of -1 names no host, so SimpleRequest returns false.
		Assert.True(Web.Server.SimpleRequest(Web.Server.StartHost("/simple", dir), "echo.aspx", "q=World", out response));
		Assert.Contains("GET|/simple/echo.aspx|World|", Encoding.UTF8.GetString(response));
		Assert.False(Web.Server.SimpleRequest(-1, "echo.aspx", "", out response));
	}

	[Fact]
	public void VersionsComeFromSystemWebAndTheLibrary()
	{
		// GetASPNETVer must equal the four-part file version of the module that holds HttpRuntime,
		// and GetVer the library's assembly version.
		FileVersionInfo info = FileVersionInfo.GetVersionInfo(typeof(HttpRuntime).Module.FullyQualifiedName);
		Assert.Equal(string.Format("{0}.{1}.{2}.{3}", info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart),
			Web.Server.GetASPNETVer());
		Assert.Equal(typeof(AspNetServer).Assembly.GetName().Version.ToString(), Web.Server.GetVer());
	}

	[Fact]
	public void KnownHeadersMapBothWays()
	{
		// The bool picks the response table (true) or the request table (false), and the indexes
		// are HttpWorkerRequest's header constants. An unknown name or null gives -1.
		Assert.Equal(HttpWorkerRequest.HeaderUserAgent, Web.Server.GetKnownHeaderIndex("User-Agent", false));
		Assert.Equal("User-Agent", Web.Server.GetKnownHeaderName(HttpWorkerRequest.HeaderUserAgent, false));
		Assert.Equal(HttpWorkerRequest.HeaderLocation, Web.Server.GetKnownHeaderIndex("Location", true));
		Assert.Equal("Location", Web.Server.GetKnownHeaderName(HttpWorkerRequest.HeaderLocation, true));
		Assert.Equal(-1, Web.Server.GetKnownHeaderIndex("X-Other", false));
		Assert.Equal(-1, Web.Server.GetKnownHeaderIndex(null, true));
	}
}
