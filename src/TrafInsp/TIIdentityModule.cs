/*
 * Installs the request's TIIdentity as HttpContext.User during AuthenticateRequest, leaving in
 * place any user that another module has already set.
 */
using System;
using System.Web;
using System.Security.Principal;

namespace TrafInsp
{
public class TIIdentityModule : IHttpModule
{
	private void OnAuthenticate(Object sender, EventArgs e) 
	{
		if(HttpContext.Current.User==null)
			HttpContext.Current.User=TIIdentity.Current;
	}

	#region IHttpModule Members

	public void Init(HttpApplication context)
	{
		context.AuthenticateRequest += new System.EventHandler(OnAuthenticate);
	}

	public void Dispose()
	{
	}
	#endregion

}
}
