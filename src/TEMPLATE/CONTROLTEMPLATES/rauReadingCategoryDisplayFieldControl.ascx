<%@ Control Language="C#" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<%-- Display form of a reading category (rauReadingCategoryFieldControl): one label per part of the
     value; inherited parts carry the inherited mark. --%>
<SharePoint:RenderingTemplate ID="rauReadingCategoryDisplayFieldControl" runat="server">
  <Template>
    <table>
      <tr><td>Business description</td><td><asp:Label ID="lblBusinessDescription" runat="server" /></td></tr>
      <tr><td>Acknowledgement addressees</td><td><asp:Label ID="lblAcknowledgementAddressees" runat="server" /></td></tr>
      <tr><td>Acknowledgement subject</td><td><asp:Label ID="lblAcknowledgementSubject" runat="server" /></td></tr>
      <tr><td>Acknowledgement body</td><td><asp:Label ID="lblAcknowledgementBody" runat="server" /></td></tr>
      <tr><td>Acknowledgement body is rich text</td><td><asp:Label ID="lblAcknowledgementBodyIsRichText" runat="server" /></td></tr>
      <tr><td>Send notification only</td><td><asp:Label ID="lblSendNotificationOnly" runat="server" /></td></tr>
      <tr><td>Acknowledgement due days</td><td><asp:Label ID="lblAcknowledgementDueDays" runat="server" /></td></tr>
      <tr><td>Acknowledgement reminder days</td><td><asp:Label ID="lblAcknowledgementReminderDays" runat="server" /></td></tr>
      <tr><td>Acknowledgement reminder repeats</td><td><asp:Label ID="lblAcknowledgementReminderRepeats" runat="server" /></td></tr>
      <tr><td>Acknowledgement reminder subject</td><td><asp:Label ID="lblAcknowledgementReminderSubject" runat="server" /></td></tr>
      <tr><td>Acknowledgement reminder body</td><td><asp:Label ID="lblAcknowledgementReminderBody" runat="server" /></td></tr>
      <tr><td>Acknowledgement reminder body is rich text</td><td><asp:Label ID="lblAcknowledgementReminderBodyIsRichText" runat="server" /></td></tr>
      <tr><td>Acknowledgement overdue subject</td><td><asp:Label ID="lblAcknowledgementOverdueSubject" runat="server" /></td></tr>
      <tr><td>Acknowledgement overdue body</td><td><asp:Label ID="lblAcknowledgementOverdueBody" runat="server" /></td></tr>
      <tr><td>Acknowledgement overdue body is rich text</td><td><asp:Label ID="lblAcknowledgementOverdueBodyIsRichText" runat="server" /></td></tr>
      <tr><td>Acknowledgement send overdue email</td><td><asp:Label ID="lblAcknowledgementSendOverDueEmail" runat="server" /></td></tr>
      <tr><td>Acknowledgement overdue CCs</td><td><asp:Label ID="lblAcknowledgementOverdueCCs" runat="server" /></td></tr>
      <tr><td>Owner</td><td><asp:Label ID="lblOwner" runat="server" /></td></tr>
      <tr><td>Is just a template</td><td><asp:Label ID="lblIsJustATemplate" runat="server" /></td></tr>
      <tr><td>Notify addressees</td><td><asp:Label ID="lblNotifyAddressees" runat="server" /></td></tr>
      <tr><td>Notify subject</td><td><asp:Label ID="lblNotifySubject" runat="server" /></td></tr>
      <tr><td>Notify body</td><td><asp:Label ID="lblNotifyBody" runat="server" /></td></tr>
      <tr><td>Notify body is rich text</td><td><asp:Label ID="lblNotifyBodyIsRichText" runat="server" /></td></tr>
      <tr><td>Survey addressees</td><td><asp:Label ID="lblSurveyAddressees" runat="server" /></td></tr>
      <tr><td>Survey subject</td><td><asp:Label ID="lblSurveySubject" runat="server" /></td></tr>
      <tr><td>Survey body</td><td><asp:Label ID="lblSurveyBody" runat="server" /></td></tr>
      <tr><td>Survey body is rich text</td><td><asp:Label ID="lblSurveyBodyIsRichText" runat="server" /></td></tr>
      <tr><td>Survey due days</td><td><asp:Label ID="lblSurveyDueDays" runat="server" /></td></tr>
      <tr><td>Survey reminder days</td><td><asp:Label ID="lblSurveyReminderDays" runat="server" /></td></tr>
      <tr><td>Survey reminder repeats</td><td><asp:Label ID="lblSurveyReminderRepeats" runat="server" /></td></tr>
      <tr><td>Survey reminder subject</td><td><asp:Label ID="lblSurveyReminderSubject" runat="server" /></td></tr>
      <tr><td>Survey reminder body</td><td><asp:Label ID="lblSurveyReminderBody" runat="server" /></td></tr>
      <tr><td>Survey reminder body is rich text</td><td><asp:Label ID="lblSurveyReminderBodyIsRichText" runat="server" /></td></tr>
      <tr><td>Survey overdue subject</td><td><asp:Label ID="lblSurveyOverdueSubject" runat="server" /></td></tr>
      <tr><td>Survey overdue body</td><td><asp:Label ID="lblSurveyOverdueBody" runat="server" /></td></tr>
      <tr><td>Survey overdue body is rich text</td><td><asp:Label ID="lblSurveyOverdueBodyIsRichText" runat="server" /></td></tr>
      <tr><td>Survey send overdue email</td><td><asp:Label ID="lblSurveySendOverDueEmail" runat="server" /></td></tr>
      <tr><td>Survey overdue CCs</td><td><asp:Label ID="lblSurveyOverdueCCs" runat="server" /></td></tr>
    </table>
  </Template>
</SharePoint:RenderingTemplate>
