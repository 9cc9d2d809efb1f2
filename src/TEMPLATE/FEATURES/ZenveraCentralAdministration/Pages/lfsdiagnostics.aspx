<%@ Page Language="C#" %>
<%@ Register TagPrefix="WebPartPages" Namespace="Microsoft.SharePoint.WebPartPages" Assembly="Microsoft.SharePoint" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Diagnostics</title>
    <SharePoint:DelegateControl ControlId="AdditionalPageHead" AllowMultipleControls="true" runat="server" />
</head>
<body>
    <form id="webPartPageForm" runat="server">
        <asp:ScriptManager ID="ScriptManager" runat="server" />
        <WebPartPages:WebPartZone ID="FullPage" runat="server" />
    </form>
</body>
</html>
