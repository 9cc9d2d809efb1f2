// Stand-in for SharePoint (assembly Microsoft.SharePoint): Microsoft.SharePoint.WebPartPages and
// Microsoft.SharePoint.ApplicationPages, and the namespaces the code imports without using a type.
// Web parts placed on a page are kept with its file. Not SharePoint's own code; see the README.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI.WebControls.WebParts;

namespace Microsoft.SharePoint.WebPartPages
{
    /// <summary>Adds, lists and removes the web parts of one page without rendering it.</summary>
    public sealed class SPLimitedWebPartManager : IDisposable
    {
        private readonly SPFileData file;

        internal SPLimitedWebPartManager(SPFileData file, PersonalizationScope scope)
        {
            this.file = file;
            this.Scope = scope;
        }

        public PersonalizationScope Scope { get; private set; }

        public SPLimitedWebPartCollection WebParts
        {
            get { return new SPLimitedWebPartCollection(this.file.WebParts.OrderBy(p => p.ZoneId).ThenBy(p => p.ZoneIndex).Select(p => p.Part).ToList()); }
        }

        public void AddWebPart(WebPart webPart, string zoneId, int zoneIndex)
        {
            this.file.WebParts.Add(new SPPlacedWebPart { Part = webPart, ZoneId = zoneId, ZoneIndex = zoneIndex });
        }

        public void DeleteWebPart(WebPart webPart)
        {
            this.file.WebParts.RemoveAll(p => p.Part == webPart);
        }

        public void SaveChanges(WebPart webPart)
        {
        }

        /// <summary>The zone a part was placed in.</summary>
        public string GetZoneID(WebPart webPart)
        {
            SPPlacedWebPart placed = this.file.WebParts.FirstOrDefault(p => p.Part == webPart);
            return placed == null ? null : placed.ZoneId;
        }

        public void Dispose()
        {
        }
    }

    public sealed class SPLimitedWebPartCollection : IEnumerable<WebPart>
    {
        private readonly List<WebPart> parts;

        internal SPLimitedWebPartCollection(List<WebPart> parts)
        {
            this.parts = parts;
        }

        public int Count
        {
            get { return this.parts.Count; }
        }

        public WebPart this[int index]
        {
            get { return this.parts[index]; }
        }

        public IEnumerator<WebPart> GetEnumerator()
        {
            return this.parts.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }

    /// <summary>
    /// A zone of a web part page: each request gets new instances of the parts placed in it on the
    /// page's file, which run as the zone's children. A part is rendered without chrome (its
    /// contents only), as a zone does for ChromeType None; Mono's WebPart cannot render its own
    /// chrome (WebPart.Direction is not implemented).
    /// </summary>
    public class WebPartZone : System.Web.UI.Control, System.Web.UI.INamingContainer
    {
        private static readonly System.Reflection.MethodInfo RenderContents = typeof(System.Web.UI.WebControls.WebControl)
            .GetMethod("RenderContents", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            string path = this.Page.Request.RawUrl.Split('?')[0];
            SPFileData file = SPContext.Current == null ? null : SPFile.FindData(SPContext.Current.Web, path);
            foreach (SPPlacedWebPart placed in file == null ? Enumerable.Empty<SPPlacedWebPart>() : file.WebParts.Where(p => p.ZoneId == this.ID).OrderBy(p => p.ZoneIndex))
            {
                WebPart part = (WebPart)Activator.CreateInstance(placed.Part.GetType());
                part.ID = "WebPart" + this.Controls.Count;
                part.Title = placed.Part.Title;
                this.Controls.Add(part);
            }
        }

        /// <summary>The page posts back to its own address, which the host maps to the feature's copy.</summary>
        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            if (this.Page.Form != null)
            {
                this.Page.Form.Action = this.Page.Request.RawUrl;
            }
        }

        protected override void Render(System.Web.UI.HtmlTextWriter writer)
        {
            foreach (WebPart part in this.Controls.OfType<WebPart>().Where(p => p.Visible))
            {
                writer.Write("<div class=\"ms-webpart-zone\">");
                RenderContents.Invoke(part, new object[] { writer });
                writer.Write("</div>");
            }
        }
    }

    /// <summary>The web part of a list's new, edit and display forms.</summary>
    public class ListFormWebPart : WebPart
    {
    }

    /// <summary>The web part of a list's views.</summary>
    public class XsltListViewWebPart : WebPart
    {
    }
}

namespace Microsoft.SharePoint.ApplicationPages
{
    using System.Web.UI;
    using Microsoft.SharePoint.WebControls;

    /// <summary>An application page about one list: the list comes from ?List= (a GUID, braces optional).</summary>
    public class ListPageBase : LayoutsPageBase
    {
        private SPList list;

        protected SPList List
        {
            get
            {
                if (this.list == null)
                {
                    string id = this.Request.QueryString["List"] ?? this.Request.QueryString["list"];
                    if (string.IsNullOrEmpty(id))
                    {
                        return SPContext.Current == null ? null : SPContext.Current.List;
                    }
                    this.list = this.Web.Lists[new Guid(id)];
                }
                return this.list;
            }
        }
    }
}

namespace Microsoft.SharePoint.ApplicationPages.ClientPickerQuery
{
    internal static class NamespaceHolder
    {
    }
}

namespace Microsoft.SharePoint.Workflow
{
    internal static class NamespaceHolder
    {
    }
}

namespace Microsoft.SharePoint.Security
{
    internal static class NamespaceHolder
    {
    }
}

namespace Microsoft.SharePoint.Navigation
{
    internal static class NamespaceHolder
    {
    }
}

namespace Microsoft.SharePoint.Taxonomy
{
    internal static class NamespaceHolder
    {
    }
}

namespace Microsoft.SharePoint.PowerShell
{
    internal static class NamespaceHolder
    {
    }
}

namespace Microsoft.BusinessData.Runtime
{
    internal static class NamespaceHolder
    {
    }
}
