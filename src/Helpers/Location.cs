/*
 * Identifies a place in the SharePoint hierarchy, from farm down to site, web, list and optionally
 * item, by ids and display titles, as a serializable data contract. Each constructor fills in as
 * much of the chain as its starting object reaches. An ItemId of -1 marks a location that names no
 * item. GetList goes the other way, reopening the site and web by id to fetch the list again.
 */
namespace Zenvera.Service.Helpers
{
  using System.Runtime.Serialization;
  using System;
  using Microsoft.SharePoint;

  [DataContract]
  public class Location
  {
    private Guid _FarmId;
    private Guid _SiteId;
    private Guid _WebId;
    private Guid _ListId;
    /// <summary>
    /// Every constructor except the SPListItem one sets this to -1.
    /// </summary>
    private int _ItemId;

    /// <summary>
    /// The farm, site, web and list title setters turn null into an empty string, so those four
    /// titles stay non-null when set through them. ItemTitle and ItemName do not normalise null.
    /// </summary>
    private string _farmTitle = string.Empty;
    private string _siteTitle = string.Empty;
    private string _webTitle = string.Empty;
    private string _listTitle = string.Empty;
    private string _ItemTitle = string.Empty;
    private string _ItemName = string.Empty;
    private Guid _ItemUniqueId = Guid.Empty;
    /// <summary>
    /// No constructor sets the shadow ids; they stay Guid.Empty unless assigned through their
    /// properties.
    /// </summary>
    private Guid _ShadowListLocationId = Guid.Empty;
    private Guid _ShadowListItemUniqueId = Guid.Empty;

    [DataMember]
    public Guid FarmId
    {
      get { return _FarmId; }
      set { _FarmId = value; }
    }

    [DataMember]
    public string FarmTitle
    {
      get { return _farmTitle; }
      set { _farmTitle = value == null ? string.Empty : value; }
    }

    [DataMember]
    public string SiteTitle
    {
      get { return _siteTitle; }
      set { _siteTitle = value == null ? string.Empty : value; }
    }

    [DataMember]
    public Guid SiteId
    {
      get { return _SiteId; }
      set { _SiteId = value; }
    }

    [DataMember]
    public string WebTitle
    {
      get { return _webTitle; }
      set { _webTitle = value == null ? string.Empty : value; }
    }

    [DataMember]
    public Guid WebId
    {
      get { return _WebId; }
      set { _WebId = value; }
    }

    [DataMember]
    public string ListTitle
    {
      get { return _listTitle; }
      set { _listTitle = value == null ? string.Empty : value; }
    }

    [DataMember]
    public Guid ListId
    {
      get { return _ListId; }
      set { _ListId = value; }
    }

    [DataMember]
    public int ItemId
    {
      get { return _ItemId; }
      set { _ItemId = value; }
    }

    [DataMember]
    public string ItemTitle
    {
      get { return _ItemTitle; }
      set { _ItemTitle = value; }
    }

    [DataMember]
    public string ItemName
    {
      get { return _ItemName; }
      set { _ItemName = value; }
    }

    [DataMember]
    public Guid ItemUniqueId
    {
      get { return _ItemUniqueId; }
      set { _ItemUniqueId = value; }
    }

    [DataMember]
    public Guid ShadowListLocationId
    {
      get { return _ShadowListLocationId; }
      set { _ShadowListLocationId = value; }
    }

    [DataMember]
    public Guid ShadowListItemUniqueId
    {
      get { return _ShadowListItemUniqueId; }
      set { _ShadowListItemUniqueId = value; }
    }

    /// <summary>
    /// Fills the whole chain. SiteTitle is taken from the site's root web rather than the parent
    /// web, and FarmTitle from the farm's Name.
    /// </summary>
    public Location(SPListItem item)
    {
      _ItemUniqueId = item.UniqueId;
      _ItemId = item.ID;
      _ItemName = item.Name;
      _ItemTitle = item.Title;
      _ListId = item.ParentList.ID;
      this.ListTitle = item.ParentList.Title;
      _WebId = item.ParentList.ParentWeb.ID;
      this.WebTitle = item.ParentList.ParentWeb.Title;
      _SiteId = item.ParentList.ParentWeb.Site.ID;
      this.SiteTitle = item.ParentList.ParentWeb.Site.RootWeb.Title;
      _FarmId = item.ParentList.ParentWeb.Site.WebApplication.Farm.Id;
      this.FarmTitle = item.ParentList.ParentWeb.Site.WebApplication.Farm.Name;
    }

    /// <summary>
    /// The item fields keep their defaults, with ItemUniqueId left as Guid.Empty, and ItemId is set
    /// to -1.
    /// </summary>
    public Location(SPList list)
    {
      _ItemId = -1;
      _ListId = list.ID;
      this.ListTitle = list.Title;
      _WebId = list.ParentWeb.ID;
      this.WebTitle = list.ParentWeb.Title;
      _SiteId = list.ParentWeb.Site.ID;
      this.SiteTitle = list.ParentWeb.Site.RootWeb.Title;
      _FarmId = list.ParentWeb.Site.WebApplication.Farm.Id;
      this.FarmTitle = list.ParentWeb.Site.WebApplication.Farm.Name;
    }

    /// <summary>
    /// WebId and ListId are Guid.Empty, and WebTitle and ListTitle stay empty.
    /// </summary>
    public Location(SPSite site)
    {
      _ItemId = -1;
      _ListId = Guid.Empty;
      _WebId = Guid.Empty;
      _SiteId = site.ID;
      this.SiteTitle = site.RootWeb.Title;
      _FarmId = site.WebApplication.Farm.Id;
      this.FarmTitle = site.WebApplication.Farm.Name;
    }

    /// <summary>
    /// Only the web id is taken from the web. WebTitle and ListTitle stay empty, and ListId is
    /// Guid.Empty.
    /// </summary>
    public Location(SPWeb web)
    {
      _ItemId = -1;
      _ListId = Guid.Empty;
      _WebId = web.ID;
      _SiteId = web.Site.ID;
      this.SiteTitle = web.Site.RootWeb.Title;
      _FarmId = web.Site.WebApplication.Farm.Id;
      this.FarmTitle = web.Site.WebApplication.Farm.Name;
    }

    /// <summary>
    /// Builds a list-level location from raw values. Null titles become empty strings through the
    /// setters.
    /// </summary>
    public Location(Guid farmId, string farmTitle, Guid siteId, string siteTitle, Guid webId, string webTitle, Guid listId, string listTitle)
    {
      _ItemId = -1;
      _ListId = listId;
      this.ListTitle = listTitle;
      _WebId = webId;
      this.WebTitle = webTitle;
      _SiteId = siteId;
      this.SiteTitle = siteTitle;
      _FarmId = farmId;
      this.FarmTitle = farmTitle;
    }

    /// <summary>
    /// Item fields are not included. Each level prints as its id followed by a space and its title,
    /// which may be empty.
    /// </summary>
    public override string ToString()
    {
      return string.Format("Farm:{0} Site:{1} Web:{2} List: {3}",
                           this.FarmId.ToString() + " " + this.FarmTitle,
                           this.SiteId.ToString() + " " + this.SiteTitle,
                           this.WebId.ToString() + " " + this.WebTitle,
                           this.ListId.ToString() + " " + this.ListTitle);
    }

    /// <summary>
    /// Gets the list based on the current <see cref="Location"/>. Its web and site are opened for
    /// it and stay open: the caller disposes list.ParentWeb and list.ParentWeb.Site.
    /// </summary>
    /// <returns></returns>
    public SPList GetList()
    {
      // The location needs SiteId, WebId and ListId, as set by the item, list or raw-value
      // constructors. The web-level and site-level constructors leave ListId as Guid.Empty.
      SPSite site = new SPSite(this.SiteId);
      SPWeb web = site.OpenWeb(this.WebId);
      return web.Lists[this.ListId];
    }
  }
}
