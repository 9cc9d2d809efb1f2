<%@ Page Language="C#" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Active Notifications</title>
</head>
<body>
    <form id="webPartPageForm" runat="server">
        <asp:WebPartManager ID="webPartManager" runat="server" />
        <asp:WebPartZone ID="FullPage" runat="server" HeaderText="Active Notifications" />
    </form>
</body>
</html>
