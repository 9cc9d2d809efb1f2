/*
 * Captures a snapshot of a SharePoint list item, taken from an item event, as a serializable data
 * contract, and defines a grid column helper. Document copies identity, title, check-out,
 * moderation and version details from the event's list item. Its internal constructor also looks
 * up a stored survey id for the item in the service application's database. GridColumn builds a
 * bound field whose sort expression is made from its data field.
 */
namespace Zenvera.Service.Helpers
{
  using System;
  using System.Collections.Generic;
  using System.Data.SqlClient;
  using System.Runtime.Serialization;
  using Microsoft.SharePoint;
  using Microsoft.SharePoint.Administration;
  using Microsoft.SharePoint.WebControls;

  [DataContract]
  public class Document
  {
    private int _ID;
    private Guid _UniqueId;
    private string _title;
    private string _name;
    private SPFile.SPCheckOutType _checkOutType;
    private SPModerationStatusType _moderationStatus;
    private string _version;
    private int _versionId;
    private short _versionIdDelta;
    private DateTime _modified;

    /// <summary>
    /// Both stay at -1 unless set; the database constructor overwrites RauEnabledSurveyId only when
    /// a matching row is read successfully.
    /// </summary>
    private int _rauEnabledSurveyId = -1;
    private int _currentVersionsId = -1;

    [DataMember]
    public int ID
    {
      get { return _ID; }
      set { _ID = value; }
    }

    [DataMember]
    public Guid UniqueId
    {
      get { return _UniqueId; }
      set { _UniqueId = value; }
    }

    [DataMember]
    public string Title
    {
      get { return _title; }
      set { _title = value; }
    }

    [DataMember]
    public string Name
    {
      get { return _name; }
      set { _name = value; }
    }

    [DataMember]
    public SPFile.SPCheckOutType CheckOutType
    {
      get { return _checkOutType; }
      set { _checkOutType = value; }
    }

    [DataMember]
    public SPModerationStatusType ModerationStatus
    {
      get { return _moderationStatus; }
      set { _moderationStatus = value; }
    }

    [DataMember]
    public string Version
    {
      get { return _version; }
      set { _version = value; }
    }

    [DataMember]
    public int VersionId
    {
      get { return _versionId; }
      set { _versionId = value; }
    }

    [DataMember]
    public short VersionIdDelta
    {
      get { return _versionIdDelta; }
      set { _versionIdDelta = value; }
    }

    [DataMember]
    public int RauEnabledSurveyId
    {
      get { return _rauEnabledSurveyId; }
      set { _rauEnabledSurveyId = value; }
    }

    [DataMember]
    public int CurrentVersionsId
    {
      get { return _currentVersionsId; }
      set { _currentVersionsId = value; }
    }

    [DataMember]
    public DateTime Modified
    {
      get { return _modified; }
      set { _modified = value; }
    }

    /// <summary>
    /// Initialise runs first, so the item fields are set even if the lookup fails. Query errors are
    /// swallowed, but failures in GetLocationId or in opening the connection still propagate to the
    /// caller.
    /// </summary>
    internal Document(SPItemEventProperties properties, ZenveraForSharePointServiceClient client)
    {
      Initialise(properties);

      string locationId = client.GetLocationId(new Location(properties.List));
      using (SqlConnection sqlConn = new SqlConnection(client.GetServiceApplicationDatabaseConnectionString()))
      {
        sqlConn.Open();

        string sql = "SELECT rauEnabledSurveyId FROM dbo.Documents WHERE LocationId = @LocationId AND DocumentUniqueId = @DocumentUniqueId";

        using (SqlCommand sqlCmd = new SqlCommand(sql))
        {
          sqlCmd.CommandType = System.Data.CommandType.Text;
          sqlCmd.Connection = sqlConn;
          // A null location id is sent as an empty string rather than as a null parameter.
          sqlCmd.Parameters.AddWithValue("@LocationId", locationId ?? string.Empty);
          sqlCmd.Parameters.AddWithValue("@DocumentUniqueId", properties.ListItem.UniqueId.ToString());

          try
          {
            using (SqlDataReader sdr = sqlCmd.ExecuteReader())
            {
              if (sdr.HasRows)
              {
                // If several rows match, the loop keeps the last row's value; a DBNull value makes
                // the cast throw, and the catch below leaves the earlier value in place.
                while (sdr.Read())
                {
                  this.RauEnabledSurveyId = (int)sdr[sdr.GetOrdinal("rauEnabledSurveyId")];
                }
              }
              sdr.Close();
            }
          }
          catch (Exception)
          {
            // eat the error, If it's safe to eat it.
          }
        }
      }
    }

    public Document(SPItemEventProperties properties)
    {
      Initialise(properties);
    }

    /// <summary>
    /// Reads ListItem.File, so the event must concern an item that has a file, such as one in a
    /// document library.
    /// </summary>
    private void Initialise(SPItemEventProperties properties)
    {
      this.ID = properties.ListItemId;
      this.UniqueId = properties.ListItem.UniqueId;
      this.Title = properties.ListItem.Title;
      this.Name = properties.ListItem.Name;
      this.CheckOutType = properties.ListItem.File.CheckOutType;
      // Without moderation information, ModerationStatus keeps its enum default.
      if (properties.ListItem.ModerationInformation != null)
        this.ModerationStatus = properties.ListItem.ModerationInformation.Status;

      this.Version = properties.ListItem["Version"].ToString();
      // Index 0 of SharePoint's version collection is the newest version.
      this.VersionId = properties.ListItem.Versions[0].VersionId; 
      // The delta is the newest version id minus the one before it, for example 1024 - 512 = 512
      // for versions 2.0 and 1.0. With a single version it stays 0.
      if (properties.ListItem.Versions.Count > 1)
        this.VersionIdDelta = (short)(properties.ListItem.Versions[0].VersionId - properties.ListItem.Versions[1].VersionId);

      this.Modified = (DateTime)properties.ListItem["Modified"];
    }
  }

  public class GridColumn
  {
    private SPBoundField _bf;
    public SPBoundField Bf
    {
      get { return _bf; }
      set { _bf = value; }
    }

    public GridColumn(string dataField, string headerText, bool centered = false)
    {
      _bf = new SPBoundField()
      {
        HeaderText = headerText,
        DataField = dataField
      };
      if (centered)
        _bf.ItemStyle.HorizontalAlign = System.Web.UI.WebControls.HorizontalAlign.Center;
      // Spaces become underscores, so "Due Date" sorts as "Due_Date"; centering affects item cells
      // only.
      _bf.SortExpression = dataField.Replace(" ", "_");
    }
  }
}
