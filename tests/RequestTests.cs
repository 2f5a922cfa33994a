/*
 * Checks that DoRequest carries a request's verb, path, query, posted body and headers to the page
 * and brings back its status, headers and body. It also checks that a static file over 64 KiB
 * arrives whole, and that an exception thrown in a gateway callback is reported with the
 * callback's name.
 */
using System.IO;
using System.Text;
using Xunit;

public class RequestTests
{
	[Fact]
	public void DoRequestCarriesTheRequestAndTheResponse()
	{
		// Headers are given as name/value pairs. The X- names are not in the known-header table,
		// so they reach the page through GatewaySession's unknown-header list, and the page joins
		// their values into "abc".
		Web.Result r = Web.Send("echo.aspx?q=v%20w", null, "b=posted", "Accept-Language", "agent", "X-A", "a", "X-B", "b", "X-C", "c");
		Assert.True(r.Found);
		Assert.Null(r.Error);
		Assert.Equal(201, r.Status);
		Assert.Equal("out", r.Headers["X-Out"]);
		Assert.StartsWith("text/plain", r.Headers["Content-Type"]);
		Assert.Equal("POST|/echo.aspx|v w|posted|agent|abc|HTTP/1.1|TI-ASP.NET/" + Web.Server.GetVer() + "|True|end", r.Body);
		Assert.False(Web.Send(-1, "echo.aspx").Found);
	}

	[Fact]
	public void StaticFileOver64KiBArrivesWhole()
	{
		StringBuilder content = new StringBuilder();
		// The loop appends numbers and commas until the text reaches at least 200000 characters,
		// which is well past 64 KiB.
		for (int i = 0; content.Length < 200000; i++)
			content.Append(i).Append(',');
		File.WriteAllText(Path.Combine(Web.Folder, "big.txt"), content.ToString());
		Web.Result r = Web.Send("big.txt");
		Assert.Equal(200, r.Status);
		Assert.Equal(content.ToString(), r.Body);
	}

	[Fact]
	public void ACallbackThatThrowsIsReportedByName()
	{
		// The exception raised inside the GatewaySession callback comes back in Error, while
		// ErrorInfo names the callback that failed.
		Web.Result r = Web.Send("badheader.aspx");
		Assert.True(r.Found);
		Assert.Equal("SendUnknownResponseHeader()", r.ErrorInfo);
		Assert.NotEmpty(r.Error);
	}
}
