<%@ Page Language="C#" Inherits="Zenvera.Service.Survey.Answers" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<%-- The questions of a Reading Questionnaire and their expected answers (?List={survey id}): each
     question's section comes from its type's rendering template (rauSurveyQuestionType<type>Answer,
     CONTROLTEMPLATES/rauSurveyQuestionAnswer.ascx), placed after the summary. --%>
<!DOCTYPE html>
<html>
<head runat="server"><title>Lēgeris - Survey answers</title></head>
<body>
  <form runat="server">
    <asp:PlaceHolder ID="placeHolderMain" runat="server"><h2>Lēgeris</h2><SharePoint:InputFormSection ID="surveySummary" runat="server" Title="Expected answers">
        <Template_Description>
          <asp:Panel ID="linksToQuestions" runat="server" />
        </Template_Description>
        <Template_InputFormControls>
          <SharePoint:InputFormControl ID="surveySummaryInputForm" runat="server">
            <Template_Control>
              <asp:Panel ID="answersSummary" runat="server" />
            </Template_Control>
          </SharePoint:InputFormControl>
        </Template_InputFormControls>
      </SharePoint:InputFormSection>
      <asp:Button ID="btnClose" runat="server" Text="Close" OnClick="BtnClose_Click" />
    </asp:PlaceHolder>
  </form>
</body>
</html>
