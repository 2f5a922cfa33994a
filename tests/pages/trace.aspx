<%@ Page Language="C#" %>
<% TrafInsp.Tracing.Trace(Request.QueryString["t"]); %>
