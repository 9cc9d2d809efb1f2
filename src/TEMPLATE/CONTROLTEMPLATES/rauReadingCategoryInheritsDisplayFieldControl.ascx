<%@ Control Language="C#" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<%-- Display form of a reading category's parent (rauReadingCategoryInheritsFieldControl): its
     label; the list keeps the stored choice and is not shown. --%>
<SharePoint:RenderingTemplate ID="rauReadingCategoryInheritsDisplayFieldControl" runat="server">
  <Template>
    <asp:Label ID="lblInheritsFrom" runat="server" />
    <asp:DropDownList ID="ddlInheritsFrom" runat="server" Visible="false" />
  </Template>
</SharePoint:RenderingTemplate>
