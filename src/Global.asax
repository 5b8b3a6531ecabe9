<%@ Application Codebehind="Global.asax.cs" Inherits="IxraVex.MvcApplication" Language="C#" %>
