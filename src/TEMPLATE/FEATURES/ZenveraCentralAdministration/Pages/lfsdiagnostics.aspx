<%@ Page Language="C#" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Diagnostics</title>
</head>
<body>
    <form id="webPartPageForm" runat="server">
        <asp:WebPartManager ID="webPartManager" runat="server" />
        <asp:WebPartZone ID="FullPage" runat="server" HeaderText="Diagnostics" />
    </form>
</body>
</html>
