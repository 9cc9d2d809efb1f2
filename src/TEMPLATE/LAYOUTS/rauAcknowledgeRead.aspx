<%@ Page Language="C#" %>
<%@ Import Namespace="Microsoft.SharePoint" %>
<%@ Import Namespace="Zenvera.Service" %>
<%-- The page the acknowledgement link of a notification mail opens (MailHelper, <ACKNOWLEDGE>):
     ?List={library id}&RA=;#<template id>;#<notification id>;#. The reader confirms, with an
     optional comment, and the notification is recorded as acknowledged. --%>
<script runat="server">
    protected void Acknowledge(object sender, EventArgs e)
    {
        SPFieldMultiColumnValue ra = new SPFieldMultiColumnValue(this.Request.QueryString["RA"]);
        new ZenveraForSharePointServiceClient().AcknowledgeReadingNotification(int.Parse(ra[1]), this.comments.Text);
        this.confirm.Visible = false;
        this.done.Visible = true;
    }
</script>
<!DOCTYPE html>
<html>
<head runat="server"><title>Lēgeris - Read and understood</title></head>
<body>
  <form runat="server">
    <h2>Lēgeris</h2>
    <asp:Panel ID="confirm" runat="server">
      <p>Confirm that you have read and understood the document<%: SPContext.Current.List == null ? "" : " in " + SPContext.Current.List.Title %>.</p>
      <p>Comments (optional):<br /><asp:TextBox ID="comments" runat="server" TextMode="MultiLine" Rows="4" Columns="60" /></p>
      <asp:Button ID="acknowledge" runat="server" Text="I have read and understood this document" OnClick="Acknowledge" />
    </asp:Panel>
    <asp:Panel ID="done" runat="server" Visible="false">
      <p>Thank you: your acknowledgement has been recorded.</p>
    </asp:Panel>
  </form>
</body>
</html>
