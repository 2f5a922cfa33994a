using System;
using System.IO;
using System.Text;
using TIAspNet;
using Xunit;

public class HostTests
{
	[Fact]
	public void SimpleRequestRunsThePage()
	{
		string dir = Path.Combine(Path.GetTempPath(), "tiaspnet-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(Path.Combine(dir, "bin"));
		File.Copy(typeof(AspNetServer).Assembly.Location, Path.Combine(dir, "bin", "TIAspNet.dll"));
		File.WriteAllText(Path.Combine(dir, "hello.aspx"), "<%@ Page Language=\"C#\" %>Hello <%= Request.QueryString[\"name\"] %>");

		IAspNetServer server = new AspNetServer();
		int handle = server.StartHost("/", dir);
		byte[] response;
		Assert.True(server.SimpleRequest(handle, "hello.aspx", "name=World", out response));
		Assert.Contains("Hello World", Encoding.UTF8.GetString(response));
	}
}
