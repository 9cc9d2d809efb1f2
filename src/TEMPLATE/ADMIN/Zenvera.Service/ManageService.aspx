<%@ Page Language="C#" MasterPageFile="~/_admin/admin.master" Inherits="Zenvera.Service.Administration.ManageServicePage, Zenvera.Service" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server"><asp:Literal ID="literalPageTitle" runat="server" Text="Manage the Zenvera Service" /></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitleInTitleArea" runat="server"><asp:Literal ID="literalPageTitleInTitleArea" runat="server" Text="Manage the Zenvera Service" /></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderPageDescription" runat="server"><asp:Literal ID="literalPageDescription" runat="server" Text="Install or remove the service, its proxy and its instances, and see its service applications." /></asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
  <asp:Panel ID="panelError" runat="server" Visible="false"><asp:Label ID="labelError" runat="server" ForeColor="Red" /></asp:Panel>
  <asp:Panel ID="panelMain" runat="server">
    <asp:Label ID="labelMessage" runat="server" />
    <asp:Label ID="labelErrorMessage" runat="server" ForeColor="Red" />
    <asp:ValidationSummary ID="validationSummary" runat="server" />
    <SharePoint:InputFormSection ID="serviceStatusSection" runat="server" Title="Service" Description="The Zenvera service and its proxy in this farm.">
      <Template_InputFormControls>
        <p>Service: <asp:Image ID="imageServiceStatus" runat="server" /> <asp:Literal ID="literalServiceStatus" runat="server" /></p>
        <p>Service proxy: <asp:Image ID="imageServiceProxyStatus" runat="server" /> <asp:Literal ID="literalServiceProxyStatus" runat="server" /></p>
        <asp:Button ID="buttonInstallService" runat="server" Text="Install Service" OnClick="ButtonInstallService_Click" />
        <asp:Button ID="buttonRemoveService" runat="server" Text="Remove Service" OnClick="ButtonRemoveService_Click" />
      </Template_InputFormControls>
    </SharePoint:InputFormSection>
    <SharePoint:InputFormSection ID="serviceInstanceStatusSection" runat="server" Title="Service instances" Description="The service's instance on each server.">
      <Template_InputFormControls>
        <asp:GridView ID="gridViewInstanceStatus" runat="server" AutoGenerateColumns="false">
          <Columns>
            <asp:BoundField HeaderText="Server" DataField="ServerName" />
            <asp:ImageField HeaderText="" DataImageUrlField="ServerStatusImage" />
            <asp:BoundField HeaderText="Status" DataField="ServerStatus" />
          </Columns>
        </asp:GridView>
        <asp:Button ID="buttonInstallServiceInstances" runat="server" Text="Install Service Instances" OnClick="ButtonInstallServiceInstances_Click" />
      </Template_InputFormControls>
    </SharePoint:InputFormSection>
    <SharePoint:InputFormSection ID="serviceApplicationStatusSection" runat="server" Title="Service applications" Description="The service's applications.">
      <Template_InputFormControls>
        <asp:GridView ID="gridViewApplicationStatus" runat="server" AutoGenerateColumns="false">
          <Columns>
            <asp:BoundField HeaderText="Name" DataField="Name" />
            <asp:BoundField HeaderText="Status" DataField="Status" />
            <asp:BoundField HeaderText="Id" DataField="Id" />
          </Columns>
        </asp:GridView>
      </Template_InputFormControls>
    </SharePoint:InputFormSection>
  </asp:Panel>
</asp:Content>
