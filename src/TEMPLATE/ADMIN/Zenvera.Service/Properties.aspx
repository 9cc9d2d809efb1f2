<%@ Page Language="C#" MasterPageFile="~/_admin/dialog.master" %>
<%@ Import Namespace="Microsoft.SharePoint.Administration" %>
<%-- The Properties dialog of a Zenvera service application (ZenveraServiceApplication.PropertiesLink,
     ?id=<application id>): what the application is made of. --%>
<script runat="server">
    protected SPIisWebServiceApplication Application
    {
        get { return (SPIisWebServiceApplication)SPFarm.Local.GetObject(new Guid(this.Request.QueryString["id"])); }
    }
</script>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server">Zenvera Service Application Properties</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderDialogHeaderPageTitle" runat="server">Zenvera Service Application Properties</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderDialogBodyMainSection" runat="server">
  <table>
    <tr><td>Name</td><td><%: this.Application.Name %></td></tr>
    <tr><td>Status</td><td><%: this.Application.Status %></td></tr>
    <tr><td>Application pool</td><td><%: this.Application.ApplicationPool == null ? "" : this.Application.ApplicationPool.Name %></td></tr>
    <tr><td>Endpoint</td><td><%: this.Application.Uri %></td></tr>
  </table>
</asp:Content>
