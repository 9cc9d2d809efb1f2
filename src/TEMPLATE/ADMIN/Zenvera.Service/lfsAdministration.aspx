<%@ Page Language="C#" MasterPageFile="~/_admin/admin.master" Inherits="Zenvera.Service.Administration.rauAdministration, Zenvera.Service" %>
<%@ Register TagPrefix="Zenvera" Namespace="Zenvera.Service.WebControls" Assembly="Zenvera.Service" %>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server">
  <Zenvera:FormattedStringWithRauApplicationId ID="rauAdminTitleId" runat="server" UseRauApplicationName="true" FormatText="Lēgeris Administration: {0}" />
</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server">
  <Zenvera:FormattedStringWithRauApplicationId ID="rauAdminTitleAreaId" runat="server" UseRauApplicationName="true" FormatText="Lēgeris Administration: {0}" />
</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
  <asp:SiteMapDataSource ID="rauSiteMap" runat="server" SiteMapProvider="ZenveraAdministration" ShowStartingNode="false" />
  <h3><asp:Literal ID="Literal1a" runat="server" Text="Reports" /></h3>
  <ul><asp:Repeater ID="Repeater1a" runat="server" DataSourceID="rauSiteMap">
    <ItemTemplate><%# Zenvera.Service.Helpers.SiteMap.GetMarkup(Container.DataItem, "Reports") %></ItemTemplate>
  </asp:Repeater></ul>
  <h3><asp:Literal ID="Literal1b" runat="server" Text="Settings" /></h3>
  <ul><asp:Repeater ID="Repeater1b" runat="server" DataSourceID="rauSiteMap">
    <ItemTemplate><%# Zenvera.Service.Helpers.SiteMap.GetMarkup(Container.DataItem, "Settings") %></ItemTemplate>
  </asp:Repeater></ul>
  <h3><asp:Literal ID="Literal1c" runat="server" Text="Licensing" /></h3>
  <ul><asp:Repeater ID="Repeater1c" runat="server" DataSourceID="rauSiteMap">
    <ItemTemplate><%# Zenvera.Service.Helpers.SiteMap.GetMarkup(Container.DataItem, "Licensing") %></ItemTemplate>
  </asp:Repeater></ul>
</asp:Content>
