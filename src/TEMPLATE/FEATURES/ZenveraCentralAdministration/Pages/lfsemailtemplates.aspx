<%@ Page Language="C#" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Default Email Templates</title>
</head>
<body>
    <form id="webPartPageForm" runat="server">
        <asp:WebPartManager ID="webPartManager" runat="server" />
        <asp:WebPartZone ID="FullPage" runat="server" HeaderText="Default Email Templates" />
    </form>
</body>
</html>
