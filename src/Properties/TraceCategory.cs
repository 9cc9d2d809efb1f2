namespace Zenvera.Service.Properties
{
    /// <summary>
    /// The diagnostics categories; each name with '_' read as a space is the category's name.
    /// </summary>
    public enum TraceCategory
    {
        Installation,
        Service_Application,
        Field_Controls,
        EventReceivers,
        Notification_Events_TimerJob,
        Document_Events_TimerJob,
        ListAdded_Events_TimberJob,
        Users_Groups_And_Audiences_TimerJob,
        Config
    }
}
