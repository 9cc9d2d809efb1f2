<%@ Control Language="C#" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<%-- New and Edit forms of a reading category's parent (rauReadingCategoryInheritsFieldControl):
     the parent categories of the right kinds, chosen in a list that posts back when it changes. --%>
<SharePoint:RenderingTemplate ID="rauReadingCategoryInheritsFieldControl" runat="server">
  <Template>
    <asp:HiddenField ID="Tag" runat="server" />
    <asp:DropDownList ID="ddlInheritsFrom" runat="server" />
    <asp:RequiredFieldValidator ID="rfv_ddlInheritsFrom" runat="server" ControlToValidate="ddlInheritsFrom"
        ErrorMessage="Choose the reading category this one inherits from." Display="Dynamic" />
  </Template>
</SharePoint:RenderingTemplate>
