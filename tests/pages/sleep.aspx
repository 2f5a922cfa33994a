<%@ Page Language="C#" %>
<% System.IO.File.WriteAllText(Server.MapPath("sleeping"), ""); System.Threading.Thread.Sleep(30000); %>
