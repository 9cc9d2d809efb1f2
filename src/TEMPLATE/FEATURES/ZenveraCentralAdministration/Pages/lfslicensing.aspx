<%@ Page Language="C#" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Licensing</title>
</head>
<body>
    <form id="webPartPageForm" runat="server">
        <asp:WebPartManager ID="webPartManager" runat="server" />
        <asp:WebPartZone ID="FullPage" runat="server" HeaderText="Licensing" />
    </form>
</body>
</html>
