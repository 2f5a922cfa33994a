<%@ Page Language="C#" %>
<script runat="server">
void Page_Load(object sender, EventArgs e)
{
	TIAspNet.Session session = TIAspNet.Session.Current;
	string key = Request.QueryString["key"];
	switch (Request.QueryString["do"])
	{
		case "set": session[key] = Request.QueryString["value"]; break;
		case "list": session[key] = new System.Collections.Generic.List<int> { 1, 2 }; break;
		case "remove": session.SessRemoveObject(key); break;
		case "clear": session.ClearAllObjects(); break;
	}
	object list = session["list"];
	Response.Write(session["a"] + "|" + session["b"] + "|" + session[""] + "|" + (list == null ? 0 : ((System.Collections.Generic.List<int>)list).Count));
}
</script>
