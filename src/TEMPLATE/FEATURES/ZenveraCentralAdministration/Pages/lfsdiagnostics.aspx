<%@ Page Language="C#" %>
<%@ Register TagPrefix="WebPartPages" Namespace="Microsoft.SharePoint.WebPartPages" Assembly="Microsoft.SharePoint" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Diagnostics</title>
</head>
<body>
    <form id="webPartPageForm" runat="server">
        <WebPartPages:WebPartZone ID="FullPage" runat="server" />
    </form>
</body>
</html>
