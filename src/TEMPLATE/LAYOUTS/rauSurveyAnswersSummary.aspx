<%@ Page Language="C#" Inherits="Zenvera.Service.Survey.AnswersSummary" %>
<%-- The results of a Reading Questionnaire (?List={survey id}): for each Text question with an
     expected answer, the correct, incorrect and unanswered responses, below the toolbar of the
     survey's Graphical Summary view. --%>
<!DOCTYPE html>
<html>
<head runat="server"><title>Lēgeris - Survey answers summary</title></head>
<body>
  <form runat="server">
    <asp:PlaceHolder ID="placeHolderMain" runat="server">
      <h2>Lēgeris</h2>
    </asp:PlaceHolder>
    <asp:Button ID="btnClose" runat="server" Text="Close" OnClick="BtnClose_Click" />
  </form>
</body>
</html>
