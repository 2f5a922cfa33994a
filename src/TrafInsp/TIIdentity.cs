/*
 * Represents the caller of the current hosted request as both IPrincipal and IIdentity, filled
 * from the TrafInsp permission API. The hosting Request creates it, and VerifyAuth copies the
 * logon type, level, name, role and role GUID into fields. The public members then only read those
 * fields or the request's server variables. Current fetches the instance from the hosting request
 * of the executing call.
 */
using System;
using System.Web;
using System.Security.Principal;

namespace TrafInsp
{
	public class TIIdentity : IPrincipal, IIdentity
	{
		public static TIIdentity		Current
		{
			get
			{return TIAspNet.Request.GetHostingRequest().GetTIAuth();}
		}

		// Properties
		private Guid			roleGUID;
		public	string			errorMessage;

		// Members
		private IPermissions	permAPI				= null;
		private ITrafInspAdmin	tiService			= null;
		private bool			isAuth				= false;
		private string			loginName			= "";
		private APIPermLogonType logonType			= APIPermLogonType.apiNOT_AUTH;//0;
		private string			role				= "";
		private APIPermLevel	permLevel			= APIPermLevel.apiAll;		//3
		private string			tiRootPath			= "";

		internal TIAspNet.Request	hostingRequest;

		internal TIIdentity(TIAspNet.Request hostingRequest)
		{
			this.hostingRequest = hostingRequest;
			VerifyAuth();
		}

		/// <summary>
		/// Any failure stores the message, resets all fields and rethrows, so construction fails
		/// instead of yielding a half-filled identity.
		/// </summary>
		private void VerifyAuth()
		{
			Clear();
			errorMessage = "";

			try
			{
				tiRootPath = hostingRequest.GetServerVariable("TI_ROOT_PATH");

				tiService = hostingRequest.RequestAPI();

				// One object serves both interfaces; the cast throws if it does not implement
				// IPermissions.
				permAPI = (IPermissions) tiService;

				ApplyAuthParams();
			}
			catch ( Exception e )
			{
				errorMessage = e.Message;
				Clear();

				throw;
			}
		}

		/// <summary>
		/// isAuth follows from the logon type alone. The role text is fixed for internal logons,
		/// and it falls back to fixed text for TI users whose group name is empty. new Guid throws
		/// on a malformed AdminGUID string.
		/// </summary>
		private void ApplyAuthParams()
		{
			logonType	= permAPI.LogonType();
			permLevel	= permAPI.PermLevel();
			
			isAuth		=	logonType != APIPermLogonType.apiNOT_AUTH;	//0

			loginName	=	permAPI.GetUserName();

			if ( APIPermLogonType.apiINTER == logonType )
				role	=	"Build-In Administrator";
			else
				role	=	permAPI.AdminGroupDisplayName();

			if ( role == "" && APIPermLogonType.apiTIUSER == logonType )
				role	=	"Ttaffic Inspector User";

			roleGUID	=	new Guid(permAPI.AdminGUID());
		}

		/// <summary>
		/// Asks the hosting request to raise the rights of permAPI, then rereads every field so the
		/// properties show the new level.
		/// </summary>
		public void ElevatePerm()
		{
			hostingRequest.ElevatePerm(permAPI);
			ApplyAuthParams();
		}

		public bool IsTIUser()
		{return logonType == APIPermLogonType.apiTIUSER;	//3
		}

		/// <summary>
		/// Clears the ASP.NET user first. Current still works afterwards because it comes from the
		/// hosting request, not from HttpContext.User.
		/// </summary>
		public static void	Logoff(bool PromptRequest)
		{
			HttpContext.Current.User = null;
			TIIdentity.Current.hostingRequest.Logoff(PromptRequest);
		}

		/// <summary>
		/// Resets to the unauthenticated state; permLevel goes back to apiAll, the same value as
		/// its initializer.
		/// </summary>
		internal void Clear()
		{
			permAPI		= null;
			tiService	= null;

			isAuth		= false;
			logonType	= APIPermLogonType.apiNOT_AUTH;	//0
			loginName	= "";
			roleGUID	= Guid.Empty;
			role		= "";
			permLevel	= APIPermLevel.apiAll;	//3
		}

		///<summary>ITrafInspAdmin for the current request.</summary>
		public ITrafInspAdmin			TIService()	{return tiService;}

		///<summary>IPermissions for the current request.</summary>
		public	IPermissions			Permissions(){return permAPI;}

		/// <summary>ITrafInspAdmin for the current request.</summary>  
		public	ITrafInspAdmin			TI			{get{return tiService;}}

		/// <summary>Plugin portal menu for the current request.</summary>  
		public	string	GetPluginPortalMenu()		{return hostingRequest.GetPluginPortalMenu();}

		/// <summary>Authentication type.</summary>  
		public	APIPermLogonType	LogonType	{get{return logonType;}}


		public	string	AuthenticationType
		{
			get 
			{
				// Logon types not listed here, including apiNOT_AUTH, give an empty string.
				switch	(logonType)
				{
					case APIPermLogonType.apiSHARED:
						return "Shared";
					case APIPermLogonType.apiTIUSER:
						return "TIUser";
					case APIPermLogonType.apiIIS:
						return "Admin_Windows";
					case APIPermLogonType.apiINTER:
						return "Internal";
					default:
						return "";
				}
			} 
		}

		///<summary>Returns true, when user was authorized by TrafInsp.</summary>  
		public	bool	IsAuth		{get{return isAuth;}}

		///<summary>Login name.</summary>  
		public	string	LoginName				{get{return loginName;}}

		///<summary>GUID of admin group.</summary>  
		public	Guid	RoleGUID				{get{return roleGUID;}}

		///<summary>Display name of admin group.</summary>  
		public	string	Role					{get{return role;}}

		///<summary>Permission level of the current user.</summary>  
		public	APIPermLevel	PermLevel		{get{return permLevel;}}

		///<summary>Value of %TI_ROOT_PATH% Request Server variable.</summary>  
		public	string	TIRootPath				{get{return tiRootPath;}}

		///<summary>Returns value of %TI_SERVER_NAME% Request Server variable.</summary>  
		public	string	TIServerName
		{
			get 
			{
				// Reads through the worker request of HttpContext.Current, so it needs a current
				// HTTP context.
				HttpWorkerRequest workerRequest = (HttpWorkerRequest)((IServiceProvider)HttpContext.Current).GetService(typeof(HttpWorkerRequest));
				return workerRequest.GetServerVariable("TI_SERVER_NAME");
			} 
		}

		///<summary>Returns true, when user can view all sessions of any user</summary>  
		public	bool	ViewAllUserSess
		{
			get 
			{
				HttpWorkerRequest workerRequest = (HttpWorkerRequest)((IServiceProvider)HttpContext.Current).GetService(typeof(HttpWorkerRequest));
				return	workerRequest.GetServerVariable("TI_VIEW_ALL_USER_SESS") == "1";
			} 
		}

		///<summary>Returns true, when current request is marked as external request</summary>  
		public	bool	IsExtRequest
		{
			get 
			{
				HttpWorkerRequest workerRequest = (HttpWorkerRequest)((IServiceProvider)HttpContext.Current).GetService(typeof(HttpWorkerRequest));
				return	workerRequest.GetServerVariable("TI_EXT_REQ") == "1";
			} 
		}


#region IIdentity Members

		public  IIdentity Identity
		{
			get{return this;}
		}

		/// <summary>
		/// "TIUser" is answered by the logon type only. Any other string must match the role
		/// display name exactly, or match the role GUID case-insensitively in its hyphenated form
		/// without braces.
		/// </summary>
		public bool IsInRole(string role)
		{
			if ( role == "TIUser" )
				return IsTIUser();

			return	this.role	== role
				||	roleGUID.ToString().ToLower() == role.ToLower();
		}

		///<summary>Same as IsAuth</summary>
		public bool IsAuthenticated
		{
			get{return isAuth;}
		}

		///<summary>Same as LoginName</summary>  
		public	string Name
		{
			get{return loginName;}
		}


#endregion
	}
}
