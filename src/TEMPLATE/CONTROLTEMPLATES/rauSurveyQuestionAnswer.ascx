<%@ Control Language="C#" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<%-- The section of one question on the survey answers page (rauSurveyAnswers.aspx), one template per
     question type (rauSurveyQuestionType<type>Answer): the question's title, and a panel for the
     button that opens its expected answer (Text) or says the type is not supported. --%>
<SharePoint:RenderingTemplate ID="rauSurveyQuestionTypeTextAnswer" runat="server">
  <Template>
    <SharePoint:InputFormSection ID="rauSurveyQuestionAnswer" runat="server">
      <Template_InputFormControls>
        <SharePoint:InputFormControl ID="rauSurveyQuestionAnswerButtonsText" runat="server">
          <Template_Control><asp:Panel ID="answerButtonPanelText" runat="server" /></Template_Control>
        </SharePoint:InputFormControl>
      </Template_InputFormControls>
    </SharePoint:InputFormSection>
  </Template>
</SharePoint:RenderingTemplate>
<SharePoint:RenderingTemplate ID="rauSurveyQuestionTypeNoteAnswer" runat="server">
  <Template>
    <SharePoint:InputFormSection ID="rauSurveyQuestionAnswer" runat="server">
      <Template_InputFormControls>
        <SharePoint:InputFormControl ID="rauSurveyQuestionAnswerButtonsNote" runat="server">
          <Template_Control><asp:Panel ID="answerButtonPanelNote" runat="server" /></Template_Control>
        </SharePoint:InputFormControl>
      </Template_InputFormControls>
    </SharePoint:InputFormSection>
  </Template>
</SharePoint:RenderingTemplate>
<SharePoint:RenderingTemplate ID="rauSurveyQuestionTypeChoiceAnswer" runat="server">
  <Template>
    <SharePoint:InputFormSection ID="rauSurveyQuestionAnswer" runat="server">
      <Template_InputFormControls>
        <SharePoint:InputFormControl ID="rauSurveyQuestionAnswerButtonsChoice" runat="server">
          <Template_Control><asp:Panel ID="answerButtonPanelChoice" runat="server" /></Template_Control>
        </SharePoint:InputFormControl>
      </Template_InputFormControls>
    </SharePoint:InputFormSection>
  </Template>
</SharePoint:RenderingTemplate>
<SharePoint:RenderingTemplate ID="rauSurveyQuestionTypeGridChoiceAnswer" runat="server">
  <Template>
    <SharePoint:InputFormSection ID="rauSurveyQuestionAnswer" runat="server">
      <Template_InputFormControls>
        <SharePoint:InputFormControl ID="rauSurveyQuestionAnswerButtonsGridChoice" runat="server">
          <Template_Control><asp:Panel ID="answerButtonPanelGridChoice" runat="server" /></Template_Control>
        </SharePoint:InputFormControl>
      </Template_InputFormControls>
    </SharePoint:InputFormSection>
  </Template>
</SharePoint:RenderingTemplate>
<SharePoint:RenderingTemplate ID="rauSurveyQuestionTypeNumberAnswer" runat="server">
  <Template>
    <SharePoint:InputFormSection ID="rauSurveyQuestionAnswer" runat="server">
      <Template_InputFormControls>
        <SharePoint:InputFormControl ID="rauSurveyQuestionAnswerButtonsNumber" runat="server">
          <Template_Control><asp:Panel ID="answerButtonPanelNumber" runat="server" /></Template_Control>
        </SharePoint:InputFormControl>
      </Template_InputFormControls>
    </SharePoint:InputFormSection>
  </Template>
</SharePoint:RenderingTemplate>
<SharePoint:RenderingTemplate ID="rauSurveyQuestionTypeCurrencyAnswer" runat="server">
  <Template>
    <SharePoint:InputFormSection ID="rauSurveyQuestionAnswer" runat="server">
      <Template_InputFormControls>
        <SharePoint:InputFormControl ID="rauSurveyQuestionAnswerButtonsCurrency" runat="server">
          <Template_Control><asp:Panel ID="answerButtonPanelCurrency" runat="server" /></Template_Control>
        </SharePoint:InputFormControl>
      </Template_InputFormControls>
    </SharePoint:InputFormSection>
  </Template>
</SharePoint:RenderingTemplate>
<SharePoint:RenderingTemplate ID="rauSurveyQuestionTypeDateTimeAnswer" runat="server">
  <Template>
    <SharePoint:InputFormSection ID="rauSurveyQuestionAnswer" runat="server">
      <Template_InputFormControls>
        <SharePoint:InputFormControl ID="rauSurveyQuestionAnswerButtonsDateTime" runat="server">
          <Template_Control><asp:Panel ID="answerButtonPanelDateTime" runat="server" /></Template_Control>
        </SharePoint:InputFormControl>
      </Template_InputFormControls>
    </SharePoint:InputFormSection>
  </Template>
</SharePoint:RenderingTemplate>
<SharePoint:RenderingTemplate ID="rauSurveyQuestionTypeLookupAnswer" runat="server">
  <Template>
    <SharePoint:InputFormSection ID="rauSurveyQuestionAnswer" runat="server">
      <Template_InputFormControls>
        <SharePoint:InputFormControl ID="rauSurveyQuestionAnswerButtonsLookup" runat="server">
          <Template_Control><asp:Panel ID="answerButtonPanelLookup" runat="server" /></Template_Control>
        </SharePoint:InputFormControl>
      </Template_InputFormControls>
    </SharePoint:InputFormSection>
  </Template>
</SharePoint:RenderingTemplate>
<SharePoint:RenderingTemplate ID="rauSurveyQuestionTypeBooleanAnswer" runat="server">
  <Template>
    <SharePoint:InputFormSection ID="rauSurveyQuestionAnswer" runat="server">
      <Template_InputFormControls>
        <SharePoint:InputFormControl ID="rauSurveyQuestionAnswerButtonsBoolean" runat="server">
          <Template_Control><asp:Panel ID="answerButtonPanelBoolean" runat="server" /></Template_Control>
        </SharePoint:InputFormControl>
      </Template_InputFormControls>
    </SharePoint:InputFormSection>
  </Template>
</SharePoint:RenderingTemplate>
<SharePoint:RenderingTemplate ID="rauSurveyQuestionTypeUserAnswer" runat="server">
  <Template>
    <SharePoint:InputFormSection ID="rauSurveyQuestionAnswer" runat="server">
      <Template_InputFormControls>
        <SharePoint:InputFormControl ID="rauSurveyQuestionAnswerButtonsUser" runat="server">
          <Template_Control><asp:Panel ID="answerButtonPanelUser" runat="server" /></Template_Control>
        </SharePoint:InputFormControl>
      </Template_InputFormControls>
    </SharePoint:InputFormSection>
  </Template>
</SharePoint:RenderingTemplate>
