<%@ Page Language="C#" Inherits="Zenvera.Service.Administration.UploadLicence, Zenvera.Service" AutoEventWireup="true" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Upload Licence File</title>
</head>
<body>
    <form id="uploadLicenceForm" runat="server" enctype="multipart/form-data">
        <h2>Upload Licence File</h2>
        <p>Choose the licence file you received (Zenvera, ZenveraAdditionalUsers or ZenveraOptions) and upload it.</p>
        <asp:FileUpload ID="fileUpload" runat="server" />
        <asp:Button ID="btnUpload" runat="server" Text="Upload" />
    </form>
</body>
</html>
