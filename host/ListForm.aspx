<%@ Page Language="C#" Inherits="Zenvera.Host.ListForm" %>
<!DOCTYPE html>
<html>
<head runat="server"><title></title></head>
<body>
  <form runat="server">
    <h1><%: Title %></h1>
    <p><asp:Label ID="message" runat="server" ForeColor="Red" /></p>
    <table><asp:PlaceHolder ID="fields" runat="server" /></table>
    <asp:Button ID="save" runat="server" Text="Save" OnClick="Save" />
  </form>
</body>
</html>
