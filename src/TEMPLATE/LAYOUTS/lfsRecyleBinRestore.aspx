<%@ Page Language="C#" %>
<%@ Import Namespace="Microsoft.SharePoint" %>
<%-- Where the reading categories list's receiver sends the browser when an item comes back from the
     recycle bin (ShadowListItem.ItemAdding, ?List=<list id>). --%>
<!DOCTYPE html>
<html>
<head><title>Lēgeris - Reading category restore</title></head>
<body>
  <h2>Lēgeris</h2>
  <p>A reading category is being restored from the recycle bin. It is restored only while the reading category it
     inherits from is still in the list; check it, and the categories that inherit from it, in the list.</p>
  <p><a href="<%: SPContext.Current.List == null ? SPContext.Current.Web.ServerRelativeUrl : SPContext.Current.List.DefaultViewUrl %>">Back to the reading categories</a></p>
</body>
</html>
