<%@ Page Language="C#" %>
<%@ Import Namespace="TrafInsp" %>
<script runat="server">
void Page_Load(object sender, EventArgs e)
{
	TIIdentity id = TIIdentity.Current;
	if (Request.QueryString["do"] == "elevate") id.ElevatePerm();
	if (Request.QueryString["do"] == "logoff") TIIdentity.Logoff(false);
	Response.Write(string.Join("|", id.IsAuthenticated, id.Name, id.LogonType, id.AuthenticationType, id.Role,
		id.PermLevel, id.IsInRole("TIUser"), id.IsInRole(id.Role), id.IsInRole(id.RoleGUID.ToString().ToUpper()),
		id.IsInRole("Other"), id.ViewAllUserSess, id.IsExtRequest, id.TIServerName, id.GetPluginPortalMenu(),
		id.TIRootPath != "", User == id));
}
</script>
