<%@ Page Language="C#" AutoEventWireup="true" Inherits="Brabenor.Episerver.Integration.Admin.Configuration" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>Brabenor settings</title></head>
<body>
<form id="form1" runat="server">
    <EPiServerShell:ShellMenu ID="ShellMenu1" runat="server" />
    <asp:Panel ID="phMessage" runat="server" Visible="false"><p><asp:Literal ID="litMessage" runat="server" /></p></asp:Panel>
    <asp:Panel ID="pnlRefresh" runat="server">
        <asp:Button ID="btnRefresh" runat="server" Text="Refresh" OnClick="btnRefresh_Click" />
    </asp:Panel>
    <asp:Panel ID="pnlConfig" runat="server">
        <div id="pnlTokenSummary" runat="server">
            <p>Signed in. Access token expires in: <span id="tokenExpire"><%= TokenExpire %></span></p>
        </div>
        <fieldset id="fieldsetAuthenticate" runat="server">
            <legend>Sign in</legend>
            <a id="authorize" href="<%= CurrentSettings.OAuth2Url %>api/oauth2/authorize?app_id=<%= HttpUtility.UrlEncode(CurrentSettings.AppId) %>&amp;response_type=code&amp;redirect_uri=<%= HttpUtility.UrlEncode(GetRedirectUri()) %>&amp;state=<%= AuthorizeState %>">Sign in to the library</a>
        </fieldset>
        <fieldset>
            <legend>Settings</legend>
            <p><label>App id <asp:TextBox ID="txtAppId" runat="server" /></label></p>
            <p><label>App secret <asp:TextBox ID="txtAppSecret" runat="server" /></label></p>
            <p><label>Portal URL <asp:TextBox ID="txtPortalUrl" runat="server" /></label></p>
            <p><label>OAuth2 URL <asp:TextBox ID="txtOAuth2Url" runat="server" /></label></p>
            <p><label>API URL <asp:TextBox ID="txtApiUrl" runat="server" /></label></p>
            <asp:Button ID="ButtonSaveSettings" runat="server" Text="Save" OnClick="ButtonSaveSettings_Click" />
            <asp:Button ID="ButtonClear" runat="server" Text="Clear" OnClick="ButtonClear_Click" />
        </fieldset>
    </asp:Panel>
</form>
</body>
</html>
