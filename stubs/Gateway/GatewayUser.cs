// Stand-in for the gateway's user object (ITrafInspAdmin and IPermissions in one), with a plain
// sign-in: a Basic user name is a signed-in gateway user, no password is checked. Session objects
// and profile sections are kept per user in memory for the program's run.
using System;
using System.Collections.Generic;
using System.Linq;
using TrafInsp;

namespace Gateway
{
	public class GatewayUser : MarshalByRefObject, ITrafInspAdmin, IPermissions
	{
		static readonly Dictionary<string, GatewayUser> users = new Dictionary<string, GatewayUser>();

		/// <summary>The user of that name; "" is the user who is not signed in.</summary>
		public static GatewayUser For(string name)
		{
			lock (users)
			{
				GatewayUser user;
				if (!users.TryGetValue(name, out user))
					users[name] = user = new GatewayUser { Name = name };
				return user;
			}
		}

		public string Name;
		public bool Elevated;
		readonly Dictionary<string, byte[]> objects = new Dictionary<string, byte[]>();
		readonly Dictionary<string, Dictionary<string, byte[]>> sections = new Dictionary<string, Dictionary<string, byte[]>>();

		public bool SignedIn { get { return Name != ""; } }

		public override object InitializeLifetimeService() { return null; }

		public APIPermLogonType LogonType()
		{
			return Elevated ? APIPermLogonType.apiINTER : SignedIn ? APIPermLogonType.apiTIUSER : APIPermLogonType.apiNOT_AUTH;
		}

		public APIPermLevel PermLevel() { return APIPermLevel.apiAll; }
		public string GetUserName() { return Name; }
		public string AdminGroupDisplayName() { return ""; }
		public string AdminGUID() { return Guid.Empty.ToString(); }

		public void Logoff()
		{
			Elevated = false;
			SessClearAllObjects();
		}

		public void SessAddObject(string name, byte[] data) { lock (objects) objects[name] = data; }
		public bool SessGetObject(string name, out byte[] data) { lock (objects) return objects.TryGetValue(name, out data); }
		public void SessRemoveObject(string name) { lock (objects) objects.Remove(name); }
		public void SessClearAllObjects() { lock (objects) objects.Clear(); }

		static string Key(bool tiUserPages, string section) { return (tiUserPages ? "1:" : "0:") + section; }

		public void GetProfileSection(bool tiUserPages, string section, out object names, out object data, out bool noSave)
		{
			lock (sections)
			{
				// A section never stored answers with no names and no data.
				Dictionary<string, byte[]> components;
				sections.TryGetValue(Key(tiUserPages, section), out components);
				names = components == null ? null : components.Keys.ToArray();
				data = components == null ? null : components.Values.Cast<object>().ToArray();
				noSave = !SignedIn;
			}
		}

		public void SetProfileSection(bool tiUserPages, string section, object names, object data)
		{
			string[] n = (string[])names;
			object[] d = (object[])data;
			lock (sections)
			{
				Dictionary<string, byte[]> components;
				if (!sections.TryGetValue(Key(tiUserPages, section), out components))
					sections[Key(tiUserPages, section)] = components = new Dictionary<string, byte[]>();
				for (int i = 0; i < n.Length; i++)
					components[n[i]] = (byte[])d[i];
			}
		}

		/// <summary>An empty section name clears every section, an empty component name the whole section.</summary>
		public void ClearProfile(bool tiUserPages, string section, string component)
		{
			lock (sections)
			{
				foreach (string key in sections.Keys.Where(k => section == "" ? k.StartsWith(Key(tiUserPages, "")) : k == Key(tiUserPages, section)).ToList())
				{
					if (component == "")
						sections.Remove(key);
					else
						sections[key].Remove(component);
				}
			}
		}
	}
}
