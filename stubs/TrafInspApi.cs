// Stand-in for the gateway's COM type library (TrafInsp), which these machines lack: only the
// members this library calls, compiled into it the way embedded interop types are.
namespace TrafInsp
{
	public enum APIPermLogonType
	{
		apiNOT_AUTH = 0,
		apiSHARED = 1,
		apiTIUSER = 3,
		apiIIS,
		apiINTER
	}

	public enum APIPermLevel
	{
		apiAll = 3
	}

	public interface ITrafInspAdmin
	{
		void GetProfileSection(bool tiUserPages, string section, out object names, out object data, out bool noSave);
		void SetProfileSection(bool tiUserPages, string section, object names, object data);
		void ClearProfile(bool tiUserPages, string section, string component);
	}

	public interface IPermissions
	{
		APIPermLogonType LogonType();
		APIPermLevel PermLevel();
		string GetUserName();
		string AdminGroupDisplayName();
		/// <summary>The admin group's GUID as a string.</summary>
		string AdminGUID();
	}
}
