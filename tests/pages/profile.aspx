<%@ Page Language="C#" %>
<%@ Import Namespace="TIProfile" %>
<script runat="server">
void Page_Load(object sender, EventArgs e)
{
	Section s = new Section("test", true);
	switch (Request.QueryString["do"])
	{
		case "save":
			s["a"] = 1;
			s["b"] = "two";
			s.Save();
			break;
		case "changed":
			// Another writer changes b; s sends only a, and b set to its loaded value is no change.
			int count = s.Count;
			Section other = new Section("test", true);
			other["b"] = "other";
			other.Save();
			s["a"] = 10;
			s["b"] = "two";
			s.Save();
			break;
		case "remove":
			s["a"] = null;
			s.Save();
			break;
		case "reload":
			s["a"] = 99;
			s.Reload();
			break;
		case "reset": s.ResetToDefault(); break;
		case "resetprofile": TIProfile.Profile.ResetToDefault(true); break;
	}
	Section page = new Section(this, true);
	if (Request.QueryString["do"] == "save") { page["p"] = "page"; page.Save(); }
	Response.Write(string.Join("|", s.GetComponent("a", -1), s.GetComponent("b", "none"), s.Count, s.Count > 0 ? s[0] : null,
		s.NoSave, new Section("test", true)["a"], page.GetComponent("p", "none")));
}
</script>
