<%@ Page Language="C#" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Users and Groups</title>
</head>
<body>
    <form id="webPartPageForm" runat="server">
        <asp:WebPartManager ID="webPartManager" runat="server" />
        <asp:WebPartZone ID="FullPage" runat="server" HeaderText="Users and Groups" />
    </form>
</body>
</html>
