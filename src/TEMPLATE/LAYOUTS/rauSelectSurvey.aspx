<%@ Page Language="C#" Inherits="Zenvera.Service.Survey.SelectSurvey" %>
<%-- Assigns a Reading Questionnaire to a document (?List={library id}&ItemId=<document id>): the
     enabled surveys not yet assigned, and the one assigned to this document, to choose from. --%>
<!DOCTYPE html>
<html>
<head runat="server"><title>Lēgeris - Select questionnaire</title></head>
<body>
  <form runat="server">
    <h2>Lēgeris</h2>
    <p>The questionnaire readers of <%: List.GetItemById(int.Parse(Request.QueryString["ItemId"])).Name %> answer:</p>
    <p><asp:Label ID="errorText" runat="server" /></p>
    <p><asp:DropDownList ID="ddSurveys" runat="server" /></p>
    <asp:Button ID="btnOK" runat="server" Text="OK" OnClick="btnOK_Click" />
  </form>
</body>
</html>
