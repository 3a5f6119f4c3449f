<%@ Application Codebehind="Global.asax.cs" Inherits="Helpdesk.MvcApplication" Language="C#" %>
