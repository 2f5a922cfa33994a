<%@ Page Language="C#" %>
<% Response.AppendHeader("Bad Name", "x"); %>
