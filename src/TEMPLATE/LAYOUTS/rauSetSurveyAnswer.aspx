<%@ Page Language="C#" Inherits="Zenvera.Service.Survey.SetAnswer" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<%-- The expected answer of a survey's Text question (?List={survey id}&Field=<internal name>): tests
     of the answer (operator and value) joined with And or Or, saved on the survey's root folder;
     "Test answer" checks a sample answer against them. The rows come from the code-behind and
     rauSetSurveyAnswer.js. --%>
<!DOCTYPE html>
<html>
<head runat="server"><title>Lēgeris - Expected answer</title></head>
<body>
  <form runat="server">
    <h2>Lēgeris</h2>
    <asp:PlaceHolder ID="placeHolderMain" runat="server">
      <SharePoint:InputFormSection ID="surveyQuestionAnswer" runat="server" Title="Expected answer">
        <Template_Description>
          <asp:Panel ID="answerDescriptionPanel" runat="server" />
        </Template_Description>
        <Template_InputFormControls>
          <SharePoint:InputFormControl ID="surveyAnswerInputForm" runat="server" LabelText="The answer is correct when it passes these tests:">
            <Template_Control>
              <asp:Panel ID="answerPanel" runat="server" />
              <p>Sample answer: <asp:TextBox ID="tbTestData" runat="server" />
                <input type="button" value="Test answer" onclick="rauTestAnswer();" /></p>
            </Template_Control>
          </SharePoint:InputFormControl>
        </Template_InputFormControls>
      </SharePoint:InputFormSection>
      <asp:Button ID="BtnSave" runat="server" Text="OK" OnClick="BtnSave_Click" />
    </asp:PlaceHolder>
  </form>
</body>
</html>
