<%@ Page Language="C#" Inherits="EPiServer.Util.LoginPage" %>
