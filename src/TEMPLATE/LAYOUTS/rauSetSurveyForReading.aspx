<%@ Page Language="C#" Inherits="Zenvera.Service.Survey.SetForReading" %>
<%-- Enables a survey as a Reading Questionnaire (?List={survey id}): the survey is registered with
     the service application, its root folder marked RAU_Survey and its answers list made. --%>
<!DOCTYPE html>
<html>
<head runat="server"><title>Lēgeris - Set for reading</title></head>
<body>
  <form runat="server">
    <h2>Lēgeris</h2>
    <p>Use the survey <%: List.Title %> as a Reading Questionnaire that documents can be assigned.</p>
    <asp:PlaceHolder ID="placeHolderMain" runat="server">
      <asp:Button ID="btnOK" runat="server" Text="OK" OnClick="btnOK_Click" OnClientClick="return confirmSet();" />
    </asp:PlaceHolder>
  </form>
</body>
</html>
