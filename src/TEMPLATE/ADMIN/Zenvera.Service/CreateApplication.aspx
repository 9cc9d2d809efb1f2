<%@ Page Language="C#" MasterPageFile="~/_admin/dialog.master" Inherits="Zenvera.Service.Administration.CreateApplicationPage, Zenvera.Service" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<%@ Register TagPrefix="wssuc" TagName="IisWebServiceApplicationPoolSection" Src="~/_admin/IisWebServiceApplicationPoolSection.ascx" %>
<asp:Content ContentPlaceHolderID="PlaceHolderPageTitle" runat="server">Create New Zenvera Service Application</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderDialogHeaderPageTitle" runat="server">
  <asp:Literal ID="literalDialogHeaderPageTitle" runat="server" Text="Create New Zenvera Service Application" />
</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderDialogDescription" runat="server">
  <asp:Literal ID="literalDialogDescription" runat="server" Text="Name the service application, its database and its application pool." />
</asp:Content>
<asp:Content ContentPlaceHolderID="PlaceHolderDialogBodyMainSection" runat="server">
  <asp:Panel ID="panelError" runat="server" Visible="false"><asp:Label ID="labelError" runat="server" /></asp:Panel>
  <asp:Label ID="labelMessage" runat="server" />
  <asp:Label ID="labelErrorMessage" runat="server" ForeColor="Red" />
  <asp:ValidationSummary ID="validationSummary" runat="server" />
  <SharePoint:InputFormSection runat="server" Title="Name" Description="The name of the service application.">
    <Template_InputFormControls>
      <asp:TextBox ID="textBoxServiceName" runat="server" />
      <asp:RequiredFieldValidator ID="requiredFieldValidatorServiceName" runat="server" ControlToValidate="textBoxServiceName"
        ErrorMessage="You must specify a name for the service application." Display="Dynamic" />
      <asp:CustomValidator ID="customValidatorServiceNameDuplicate" runat="server" ControlToValidate="textBoxServiceName"
        OnServerValidate="CustomValidatorServiceNameDuplicate_ServerValidate" ValidateEmptyText="true"
        ErrorMessage="A service application with this name already exists, or the name is empty." Display="Dynamic" />
    </Template_InputFormControls>
  </SharePoint:InputFormSection>
  <SharePoint:InputFormSection runat="server" Title="Database" Description="The name of the service application's database; a unique suffix is added.">
    <Template_InputFormControls>
      <SharePoint:InputFormTextBox ID="DatabaseName" runat="server" Text="ZenveraService" />
    </Template_InputFormControls>
  </SharePoint:InputFormSection>
  <wssuc:IisWebServiceApplicationPoolSection ID="applicationPoolSection" runat="server" />
  <SharePoint:InputFormSection runat="server" Title="Default proxy list">
    <Template_InputFormControls>
      <asp:CheckBox ID="checkBoxIncludeInDefaultProxy" runat="server" Checked="true" Text="Add this service application's proxy to the farm's default proxy list." />
    </Template_InputFormControls>
  </SharePoint:InputFormSection>
</asp:Content>
