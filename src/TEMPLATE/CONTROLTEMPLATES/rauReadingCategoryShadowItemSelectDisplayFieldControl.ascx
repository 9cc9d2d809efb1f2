<%@ Control Language="C#" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<%-- Display form of the site, library, content type or document a reading category applies to
     (rauReadingCategoryShadowItemSelectFieldControl). --%>
<SharePoint:RenderingTemplate ID="rauReadingCategoryShadowItemSelectDisplayFieldControl" runat="server">
  <Template>
    <asp:Label ID="lblSelectedList" runat="server" />
  </Template>
</SharePoint:RenderingTemplate>
