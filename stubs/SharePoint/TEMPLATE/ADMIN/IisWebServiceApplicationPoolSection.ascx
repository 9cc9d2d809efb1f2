<%@ Control Language="C#" Inherits="Microsoft.SharePoint.WebControls.IisWebServiceApplicationPoolSection" %>
<%-- Stand-in for SharePoint's application pool section of Central Administration's create pages
     (_admin/IisWebServiceApplicationPoolSection.ascx). Not SharePoint's own file; see the README. --%>
<div class="ms-inputformsection">
  <h3>Application Pool</h3>
  <p><asp:RadioButton ID="radioExisting" runat="server" GroupName="pool" Text="Use existing application pool" />
     <asp:DropDownList ID="dropDownPools" runat="server" /></p>
  <p><asp:RadioButton ID="radioNew" runat="server" GroupName="pool" Text="Create new application pool" Checked="true" />
     <asp:TextBox ID="textBoxPoolName" runat="server" /> running as <asp:TextBox ID="textBoxAccount" runat="server" /></p>
</div>
