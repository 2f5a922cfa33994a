using System;
using System.IO;
using Xunit;

public class IdentityTests
{
	/// <summary>
	/// The tail of every expected body includes the machine name (TI_SERVER_NAME) and the "menu"
	/// string that Web passes as the plugin portal menu.
	/// </summary>
	static readonly string Host = "|" + Environment.MachineName + "|menu|True";

	[Fact]
	public void ThePageSeesTheGatewayUser()
	{
		Assert.Equal("True|bob|apiTIUSER|TIUser|Ttaffic Inspector User|apiAll|True|True|True|False|False|False" + Host + "|True",
			Web.Send("identity.aspx", "bob").Body);
	}

	[Fact]
	public void AUserWhoIsNotSignedInHasNoRole()
	{
		Assert.Equal("False||apiNOT_AUTH|||apiAll|False|True|True|False|False|False" + Host + "|True",
			Web.Send("identity.aspx").Body);
	}

	[Fact]
	public void ElevatePermRereadsThePermissionsAndLogoffClearsTheUser()
	{
		// Elevating sets Elevated on the shared GatewayUser, which turns its logon type into
		// apiINTER. Because the flag lives on the user, the next plain request for eve still sees
		// apiINTER.
		Assert.Equal("True|eve|apiINTER|Internal|Build-In Administrator|apiAll|False|True|True|False|True|False" + Host + "|True",
			Web.Send("identity.aspx?do=elevate", "eve").Body);
		Assert.StartsWith("True|eve|apiINTER|", Web.Send("identity.aspx", "eve").Body);

		// Logoff clears Elevated and the user's session objects, so the last field becomes False
		// and eve falls back to apiTIUSER on the next request.
		Assert.EndsWith(Host + "|False", Web.Send("identity.aspx?do=logoff", "eve").Body);
		Assert.StartsWith("True|eve|apiTIUSER|", Web.Send("identity.aspx", "eve").Body);
	}

	[Fact]
	public void TraceReachesTheGatewayWithTheRequestThread()
	{
		// GatewaySession.Trace writes "[thread] text" to the console. The test therefore captures
		// Console.Out, checks that the text carries the ThreadID that DoRequest returned, and
		// restores the writer in finally.
		TextWriter console = Console.Out;
		StringWriter trace = new StringWriter();
		Console.SetOut(trace);
		try
		{
			Web.Result r = Web.Send("trace.aspx?t=traced");
			Assert.Contains("[" + r.ThreadID + "] traced", trace.ToString());
		}
		finally
		{
			Console.SetOut(console);
		}
	}
}
