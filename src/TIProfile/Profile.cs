/*
 * Resets the current user's profile through the request's TI service.
 */
using System.Security.Permissions;

namespace TIProfile
{
	public class Profile
	{
		public static void ResetToDefault(bool tiUserPages )
		{
			TrafInsp.TIIdentity.Current.TIService().ClearProfile(tiUserPages,"","");
		}
	}
}
