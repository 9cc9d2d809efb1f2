<%@ Page Language="C#" Inherits="Zenvera.Host.ListForm" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<!DOCTYPE html>
<html>
<head runat="server"><title></title>
  <SharePoint:DelegateControl ControlId="AdditionalPageHead" AllowMultipleControls="true" runat="server" />
</head>
<body>
  <form runat="server">
    <asp:ScriptManager ID="ScriptManager" runat="server" />
    <h1><%: Title %></h1>
    <p><asp:Label ID="message" runat="server" ForeColor="Red" /></p>
    <table><asp:PlaceHolder ID="fields" runat="server" /></table>
    <asp:Button ID="save" runat="server" Text="Save" OnClick="Save" />
  </form>
</body>
</html>
