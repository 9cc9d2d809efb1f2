/*
 * Renders a SiteMapNode as a quick-launch anchor, but only when the node's "category" attribute
 * matches the requested category, ignoring case. The public overload wraps the anchor in a static
 * list item and passes an empty result through unchanged, so nodes that do not match produce
 * nothing. The internal overload builds the anchor from the node's URL, description or URL
 * tooltip, id and title, each encoded.
 */
using System;
using System.Web;
using Microsoft.SharePoint.Utilities;

namespace Zenvera.Service.Helpers
{
    /// <summary>
    /// SiteMap node categoriser / renderer; adapted from WSS
    /// </summary>
    public class SiteMap
    {
        /// <summary>
        /// Display handler for quick launch
        /// </summary>
        public static string GetMarkup(
        
            object dataItem, string category)
        {
            // Called with no prefix and useDescription true, so the href is path-encoded and the
            // tooltip is the node description.
            string output = GetMarkup("", true, dataItem, category);

            if (string.IsNullOrEmpty(output))
            {
                return output;
            }
            return "<li class='static'>" + output + "</li>";
        }

        internal static string GetMarkup(string htmlPrefixMarkup, bool useDescription, object dataItem, string category)
        {
            SiteMapNode dataNode = dataItem as SiteMapNode;
            if (dataNode == null)
            {
                return string.Empty;
            }

            string theCategory = dataNode["category"];
            // This check keeps a node with no category attribute hidden even when category is
            // null, since string.Equals treats two nulls as equal.
            if (theCategory == null)
            {
                return string.Empty;
            }
            if (!string.Equals(theCategory, category, StringComparison.OrdinalIgnoreCase))
            {
                return string.Empty;
            }





            string nodeTitle = dataNode.Title;
            string nodeDescription = dataNode["description"];

            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            // This is a static node
            sb.Append(htmlPrefixMarkup);
            sb.Append("<a class='static menu-itemReadingCategoryReadingCategory' href='");
            string value = dataNode.Url;

            // Carries the current request's AppId onto the link, escaped, after the node's own
            // query if it has one. HttpContext.Current must be set.
            string currentAppID = HttpContext.Current.Request.QueryString["AppId"];
            if (!string.IsNullOrEmpty(currentAppID))
            {
                value += string.Format("{0}AppId={1}", value != null && value.Contains("?") ? "&" : "?", Uri.EscapeDataString(currentAppID));
            }



            // value is null only when the node has no URL and no AppId was appended, because null
            // plus a string gives "?AppId=...". In that case the href stays empty.
            if (value != null)
            {
                value = value.Trim();
                // With useDescription the URL is path-encoded and the title shows the description.
                // Otherwise the URL is HTML-encoded and the title repeats the node's URL without
                // the AppId.
                if (useDescription)
                {
                    value = SPHttpUtility.UrlPathEncode(value, false);
                    sb.Append(value);
                }
                else
                {
                    sb.Append(SPHttpUtility.HtmlEncode(value));
                }
            }
            sb.Append("' title='");
            sb.Append(SPHttpUtility.HtmlEncode(useDescription ? nodeDescription : dataNode.Url));
            sb.Append("' ");
            sb.Append("id='");
            sb.Append(SPHttpUtility.HtmlEncode(dataNode["Id"]));
            sb.Append("'>");
            sb.Append("<span class='additional-background'><span class='menu-itemReadingCategoryReadingCategory-text'>");
            sb.Append(SPHttpUtility.HtmlEncode(nodeTitle));
            sb.Append("</span></span></a>");

            return sb.ToString();
        }
    }
}
