using System.Web;
using System.Security.Principal;


namespace TrafInsp
{
public class Tracing
{
	static public void Trace(string trace)
	{
		TIAspNet.Request hostingRequest = TIIdentity.Current.hostingRequest;
		hostingRequest.Trace(trace);
	}

}
}
