<%@ Page Language="C#" %>
<script runat="server">
void Page_Load(object sender, EventArgs e)
{
	Response.StatusCode = 201;
	Response.ContentType = "text/plain";
	Response.AppendHeader("X-Out", "out");
	Response.Write(string.Join("|", Request.HttpMethod, Request.Path, Request.QueryString["q"], Request.Form["b"],
		Request.Headers["Accept-Language"], Request.Headers["X-A"] + Request.Headers["X-B"] + Request.Headers["X-C"],
		Request.ServerVariables["SERVER_PROTOCOL"], Request.ServerVariables["SERVER_SOFTWARE"],
		("" + Request.ServerVariables["ALL_RAW"]).Contains("X-A: a")));
	Response.Flush();
	Response.Write("|end");
}
</script>
