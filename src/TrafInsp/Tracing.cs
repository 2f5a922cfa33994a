/*
 * Forwards trace text to the hosting Request of the current call.
 */
using System.Web;
using System.Security.Principal;


namespace TrafInsp
{
public class Tracing
{
	static public void Trace(string trace)
	{
		TIIdentity.Current.hostingRequest.Trace(trace);
	}

}
}
