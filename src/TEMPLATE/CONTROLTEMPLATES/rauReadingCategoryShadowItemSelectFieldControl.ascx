<%@ Control Language="C#" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<%-- New and Edit forms of the site, library, content type or document a reading category applies
     to (rauReadingCategoryShadowItemSelectFieldControl). --%>
<SharePoint:RenderingTemplate ID="rauReadingCategoryShadowItemSelectFieldControl" runat="server">
  <Template>
    <asp:DropDownList ID="ddlSelector" runat="server" />
  </Template>
</SharePoint:RenderingTemplate>
