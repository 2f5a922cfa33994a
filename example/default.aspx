<%@ Page Language="C#" %>
<%@ Import Namespace="TrafInsp" %>
<script runat="server">
	TIIdentity id;
	int visits;
	TIProfile.Section section;

	void Page_Load(object sender, EventArgs e)
	{
		switch (Request.QueryString["do"])
		{
			case "elevate": TIIdentity.Current.ElevatePerm(); break;
			case "logoff": TIIdentity.Logoff(false); break;
			case "resetsection": new TIProfile.Section(this, true).ResetToDefault(); break;
			case "resetprofile": TIProfile.Profile.ResetToDefault(true); break;
			case "clearsession": TIAspNet.Session.Current.ClearAllObjects(); break;
		}
		id = TIIdentity.Current;
		visits = (int)(TIAspNet.Session.Current["visits"] ?? 0) + 1;
		TIAspNet.Session.Current["visits"] = visits;
		section = new TIProfile.Section(this, true);
		if (Request.Form["note"] != null)
		{
			section["note"] = Request.Form["note"];
			section.Save();
		}
		Tracing.Trace("default.aspx: " + id.Name + " visit " + visits);
	}
</script>
<html><body>
<p>User: <%= Server.HtmlEncode(id.IsAuth ? id.LoginName : "(not signed in)") %>, logon type <%= id.LogonType %>,
authentication type <%= id.AuthenticationType %>, role <%= Server.HtmlEncode(id.Role) %> (<%= id.RoleGUID %>),
permission level <%= id.PermLevel %>, TI user <%= id.IsInRole("TIUser") %></p>
<p>Page.User: <%= User == null ? "(none)" : Server.HtmlEncode(User.Identity.Name) %></p>
<p>Root path <%= Server.HtmlEncode(id.TIRootPath) %>, server <%= Server.HtmlEncode(id.TIServerName) %>,
view all sessions <%= id.ViewAllUserSess %>, external request <%= id.IsExtRequest %>,
portal menu <%= Server.HtmlEncode(id.GetPluginPortalMenu()) %></p>
<p>Visits: <%= visits %></p>
<p>Note: <%= Server.HtmlEncode(section.GetComponent("note", "(none)")) %></p>
<form method="post" action="default.aspx"><input name="note" /><input type="submit" value="Keep" /></form>
<p><a href="?do=elevate">Elevate</a> <a href="?do=logoff">Log off</a> <a href="?do=resetsection">Reset section</a>
<a href="?do=resetprofile">Reset profile</a> <a href="?do=clearsession">Clear session</a></p>
</body></html>
