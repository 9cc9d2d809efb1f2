/*
 * Fills email template text with values from a SharePoint list item, the recipient and owner
 * users, SQL command parameters and a survey link. ParseForListColumn finds bracket tokens with a
 * regex and hands each match to ListColumnSubstitute. That method splits a token on ^ and :, then
 * acts by tag count: plain columns and angle-bracket keywords, img and a links, and three-part
 * links to acknowledge, approve, item-view or survey pages. Column values come from
 * GetColumnValue, which formats by field type and can cut by character counts. A token that yields
 * no value is logged and left in the text with a leading "?".
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text.RegularExpressions;
using System.Xml;

using Zenvera.Service.Administration;
using Zenvera.Service.Helpers;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;

namespace Zenvera.Service
{
    /// <summary>
    /// MailHelper - helper class providing token substitution for email templates.
    /// </summary>
    public class MailHelper
    {
        /// <summary>
        /// Static, so every instance shares one trace setup; _lock is the shared object handed to
        /// the initialisation with it.
        /// </summary>
        public static TraceDetails traceDetails = null;
        static object _lock = new object();
        
        public MailHelper()
        {         
            // Passes the shared lock, trace details and this instance's logger by reference, so
            // the call may assign them before any substitution logs.
            ServiceHelpers.InitialiseDiagnostics(this,ref _lock,ref traceDetails, ref this.rauLogger);
        }
        
        /// <summary>
        /// Replaces tokens contained in the email value string as defined in the rauSupplementalConstants.DocumentDetailsTemplate Email template 
        /// </summary>
        /// <returns></returns>
        public string ParseForListColumn(string value, SPListItem li, SPUser user, SPUser owner, SqlCommand sqlCommand,int rauEnabledSurveyId = -1,string ra = null, Dictionary<string, string> additionalSubstitutions = null)
        {
            // Kept for the SURVEY token and read by GetSurveyByEnabledId's query; -1 means no
            // survey.
            this.rauEnabledSurveyId = rauEnabledSurveyId;
            // A token opens with [ or { and closes with ] or }, and the two need not match. Names
            // may hold letters, digits, spaces and : ; ( ) ^ - & . , _ # < >, so entity-encoded
            // brackets like &lt;VERSION&gt; still match.
            Regex r = new Regex("[\\[{](?<name>[\\<A-Za-z0-9:; \\(\\)\\^\\-\\&.,_#\\>]*)[\\]}]");
            // Each match is replaced by the evaluator's return, and text outside tokens is copied
            // unchanged.
            string returnString = r.Replace(value, (Match m) =>
            {
                return ListColumnSubstitute(m, li, user, owner, sqlCommand,ra,additionalSubstitutions);
            });

            // Only the first character of the whole result is upper-cased: "[Title] is due" with a
            // Title of "policy" begins "Policy is due". An empty result returns "".
            if (returnString.Length > 0)
                return returnString[0].ToString().ToUpper() + returnString.Substring(1);

            return "";
        }

        /// <summary>
        /// Substitutes the tokens to appropriate values returned from various system sources
        /// </summary>
        /// <returns></returns>
        private string ListColumnSubstitute(Match m, SPListItem li, SPUser user, SPUser owner, SqlCommand sqlCommand, string ra,Dictionary<string,string> additionalSubstitutions)
        {
            // Decoding the entities lets a token written as &lt;VERSION&gt; in HTML templates hit
            // the <VERSION> case below.
            string columnNameValue = m.Groups["name"].Value.Replace("&lt;", "<");
            columnNameValue = columnNameValue.Replace("&gt;", ">");

            SPField sPField = null;
            SPFieldUrlValue spFieldUrlValue = null;
            string replacementValue = null;
            try
            {
                // Only "[" tokens are substituted; a "{" token leaves replacementValue null and
                // ends as "?" plus the token.
                string firstBracket = m.Value.Substring(0, 1);

                switch (firstBracket)
                {
                    case "[":

                        /// [column]
                        /// [column^"image-style"]
                        /// [:column^column]
                        /// [:column^column^column]
                        /// ... columnName:[column^color:#ffffff;heigh:30px;]

                        string[] parts = columnNameValue.Split(new string[] { "^" }, StringSplitOptions.RemoveEmptyEntries);
                        // "img:Logo^width:40px" splits into "img:Logo" and "width:40px", giving
                        // the style " style='width:40px' " and the tags "img" and "Logo". Any
                        // third ^ part is ignored.
                        string imgstyle = parts.Length == 1 ? "" : string.Format(" style='{0}' ", parts[1]);
                        string[] tags = parts.Length == 1 ? columnNameValue.Split(':') : parts[0].Split(':');

                        // One tag is a column name or an angle-bracket keyword, two are an img or
                        // link command, and three are a link with a keyword or a column. Any other
                        // count leaves the value null.
                        switch (tags.Length)
                        {
                            case 1:

                                // testing for special token containing angle brackets
                                if (columnNameValue.StartsWith("<") && columnNameValue.EndsWith(">"))
                                {
                                    // Caller-supplied values win over the built-in keywords; their
                                    // keys must be upper case, as the token is upper-cased before
                                    // lookup.
                                    if (additionalSubstitutions != null && additionalSubstitutions.ContainsKey(columnNameValue.ToUpperInvariant()))
                                    {
                                        replacementValue = additionalSubstitutions[columnNameValue.ToUpperInvariant()];
                                    }
                                    else
                                    {
                                        switch (columnNameValue.ToUpperInvariant())
                                        {

                                            case "<LIBRARY TITLE>":
                                                replacementValue = li.ParentList.Title;                              
                                                break;
                                            case "<VERSION>":
                                                // Takes the label of the first entry in the item's
                                                // version collection.
                                                SPListItemVersion spViewItemVersion = li.Versions[0];
                                                replacementValue = spViewItemVersion.VersionLabel;
                                                break;
                                            case "<MODIFIED BY>":
                                                SPFieldUserValue spFldModifiedBy = new SPFieldUserValue(li.ParentList.ParentWeb, (li["Modified By"] as String));
                                                replacementValue = spFldModifiedBy.User.Name;
                                                break;
                                            case "<RECIPIENT.FULLNAME>":
                                                replacementValue = user.Name;
                                                break;
                                            case "<RECIPIENT.FIRSTNAME>":
                                                // Splits at the first space, so "Ann Lee Smith"
                                                // gives "Ann"; the last-name case splits at the last
                                                // space and gives "Smith". A name without a space is
                                                // used whole.
                                                if (user.Name.Contains(" "))
                                                    replacementValue = user.Name.Substring(0, user.Name.IndexOf(" "));
                                                else
                                                    replacementValue = user.Name;
                                                break;
                                            case "<RECIPIENT.LASTNAME>":
                                                if (user.Name.Contains(" "))
                                                    replacementValue = user.Name.Substring(user.Name.LastIndexOf(" ") + 1);
                                                else
                                                    replacementValue = user.Name;
                                                break;
                                            case "<RECIPIENT.EMAIL>":
                                                replacementValue = user.Email;
                                                break;
                                            case "<OWNER.FULLNAME>":
                                                replacementValue = owner.Name;
                                                break;
                                            case "<OWNER.FIRSTNAME>":
                                                if (owner.Name.Contains(" "))
                                                    replacementValue = owner.Name.Substring(0, owner.Name.IndexOf(" "));
                                                else
                                                    replacementValue = owner.Name;
                                                break;
                                            case "<OWNER.LASTNAME>":
                                                // With no space LastIndexOf gives -1, so
                                                // Substring(0) returns the whole name, the same
                                                // result as the explicit branch used for recipients.
                                                replacementValue = owner.Name.Substring(owner.Name.LastIndexOf(" ") + 1);
                                                break;
                                            case "<OWNER.EMAIL>":
                                                replacementValue = owner.Email;
                                                break;
                                            case "<BUSINESSDESCRIPTION>":
                                                // Read from the caller's command; a missing
                                                // parameter throws, and the catch below logs it.
                                                replacementValue = sqlCommand.Parameters["@BusinessDescription"].Value.ToString();
                                                break;
                                            case "<DUEDAYS>":
                                                replacementValue = sqlCommand.Parameters["@DueInDays"].Value.ToString();
                                                break;
                                            case "<DUEDATE>":

                                                /// Calculate due date = dateissued + daysdue
                                                System.Globalization.CultureInfo provider = new System.Globalization.CultureInfo("en-US");
                                                // DueOn must be text in exactly this US pattern,
                                                // such as 2:30:00 PM with a one- or two-digit month
                                                // and day, and DueInDays must parse as an integer.
                                                // The result uses the full month name and a 24-hour
                                                // clock, so 2:30:00 PM plus 10 days shows 14:30 ten
                                                // days later.
                                                DateTime start = DateTime.ParseExact(sqlCommand.Parameters["@DueOn"].Value.ToString(), "M/d/yyyy h:mm:ss tt", provider);
                                                DateTime end = start.AddDays(int.Parse(sqlCommand.Parameters["@DueInDays"].Value.ToString()));
                                                replacementValue = end.ToString("MMMM d yyyy HH:mm");
                                                break;
                                            default:
                                                // An unknown keyword keeps null and so becomes "?"
                                                // plus the token.
                                                Diagnostics.TraceToDeveloper(String.Format(" ListColumnSubstitute unrecognised <> token: {0}", columnNameValue), 0, TraceSeverity.Medium, ref rauLogger, traceDetails);
                                                break;

                                        }
                                    }
                                    // Leaves the tag-count switch so a keyword is never looked up
                                    // as a column name.
                                    break;
                                }

                                // list column name
                                replacementValue = GetColumnValue(li, columnNameValue);
                                break;

                            case 2:

                                // one of a series of reserved substitution commands
                                switch (tags[0].Substring(0, 1).ToLower())
                                {

                                    case "i":

                                        // the image tag
                                        if (tags[0] != "img")
                                            break;

                                        replacementValue = null;
                                        sPField = li.Fields.GetField(tags[1]);

                                        // Set before the value is read, so a non-URL field yields
                                        // an empty string. A URL field with no value throws after
                                        // this point, and because the catch keeps the current
                                        // value, the token also ends empty.
                                        replacementValue = "";

                                        if (sPField.Type == SPFieldType.URL)
                                        {
                                            // SPFieldUrlValue splits the stored text into address
                                            // and description, which are encoded for the attribute
                                            // and the alt text.
                                            spFieldUrlValue = new SPFieldUrlValue(li[tags[1]].ToString());
                                            replacementValue = String.Format("<img src='{0}' {1} alt='{2}' />", SPHttpUtility.HtmlUrlAttributeEncode(spFieldUrlValue.Url), imgstyle, SPHttpUtility.HtmlEncode(spFieldUrlValue.Description));
                                        }

                                        break;



                                    case "a":

                                        // the hyperlink list column type 
                                        if (columnNameValue.StartsWith("A"))
                                        {
                                            replacementValue = null;
                                            sPField = li.Fields.GetField(tags[1]);

                                            // A non-URL column leaves null, so the token becomes
                                            // "?" plus the token; an empty URL column gives "".
                                            if (sPField.Type != SPFieldType.URL)
                                                break;

                                            replacementValue = "";

                                            if (li[tags[1]] != null)
                                            {
                                                spFieldUrlValue = new SPFieldUrlValue(li[tags[1]].ToString());
                                                replacementValue = String.Format("<a href='{0}'{1}>{2}</a>", SPHttpUtility.HtmlUrlAttributeEncode(spFieldUrlValue.Url), imgstyle, SPHttpUtility.HtmlEncode(spFieldUrlValue.Description));
                                            }

                                            break;
                                        }

                                        // default value is a straight rendering of the item link using the tag values
                                        replacementValue = string.Format("<a href='{0}'{1}>{2}</a>", SPHttpUtility.HtmlEncode(string.Format("{0}/{1}", li.Web.Url, li.Url.Replace(" ", "%20"))), imgstyle, SPHttpUtility.HtmlEncode(GetColumnValue(li, tags[1])));
                                        break;

                                    default:
                                        break;
                                }
                                break;

                            case 3:
                                /// [a:name:approveurl]
                                /// [a:name:rejecturl]
                                /// [a:displayname:acknowledge]
                                /// [a:displayname:itemview]


                                if (tags[2].StartsWith("<") && tags[2].EndsWith(">"))
                                {

                                    // The default view URL is server-relative and starts with the
                                    // web's path, so that prefix is cut before appending to the
                                    // web's absolute URL. With web path "/sites/x" and view
                                    // "/sites/x/Docs/Forms/AllItems.aspx",
                                    // "/Docs/Forms/AllItems.aspx" is appended. For a root web "/"
                                    // trims to "", so the whole view URL is kept.
                                    string source = String.Format("{0}{1}", li.Web.Url, li.ParentList.DefaultViewUrl.Substring(li.Web.ServerRelativeUrl.TrimEnd('/').Length));

                                    // The keyword between the angle brackets is upper-cased; the
                                    // first tag is not checked in this branch.
                                    switch (tags[2].Substring(1, tags[2].Length - 2).ToUpper())
                                    {
                                        case "ACKNOWLEDGE":
                                            // The doubled braces put literal braces around the
                                            // list id, and the ra value goes after RA=
                                            // URL-encoded.
                                            string acknowledgeUrl = string.Format("{0}/_layouts/rauAcknowledgeRead.aspx?List={{{1}}}&RA=", li.Web.Url, li.ParentList.ID.ToString());
                                            acknowledgeUrl = acknowledgeUrl + SPEncode.UrlEncode(ra);
                                            replacementValue = string.Format("<a href='{0}'{1}>{2}</a>", acknowledgeUrl, imgstyle, tags[1]);
                                            Diagnostics.TraceToDeveloper(String.Format("[a:displayname:<ACKNOWLEDGE>]: generated html: {0}", replacementValue), 0, TraceSeverity.Verbose, ref rauLogger, traceDetails);

                                            break;
                                        case "APPROVEREJECTURL":
                                            // Source carries the URL-encoded default view address,
                                            // next to the upper-cased list id and the item id.
                                            string approveRejectUrl = string.Format("{0}/_layouts/approve.aspx?List={{{1}}}&ID={2}&Source={3}", li.Web.Url, li.ParentList.ID.ToString().ToUpper(), li.ID.ToString(), SPEncode.UrlEncode(source));
                                            replacementValue = string.Format("<a href='{0}'{1}>{2}</a>", approveRejectUrl, imgstyle, tags[1]);
                                            Diagnostics.TraceToDeveloper(String.Format("[a:displayname:<APPROVEREJECTURL?]: generated html: {0}", replacementValue), 0, TraceSeverity.Verbose, ref rauLogger, traceDetails);
                                                                                        
                                            break;
                                        case "ITEMVIEW":
                                            // Built from the list's root folder name directly
                                            // under the web, with the item id.
                                            string itemViewLink = string.Format("{0}/{1}/Forms/DispForm.aspx?ID={2}", li.Web.Url, li.ParentList.RootFolder.Name, li.ID.ToString());
                                            replacementValue = string.Format("<a href='{0}'{1}>{2}</a>", itemViewLink, imgstyle, tags[1]);
                                            Diagnostics.TraceToDeveloper(String.Format("[a:displayname:<ITEMVIEW>]: generated html: {0}", replacementValue), 0, TraceSeverity.Verbose, ref rauLogger, traceDetails);
                                            break;
                                        case "SURVEY":
                                            //link for the survey item - when sent by "outstanding survey" or "New survey requires completion" 
                                            string surveyLink = "";

                                            // -1 is the default from ParseForListColumn; the token
                                            // then gets fixed text instead of a link.
                                            if (rauEnabledSurveyId == -1)
                                            {
                                                replacementValue = "?no survey is associated?";
                                                break;
                                            }
                                            // If no list comes back, the next line throws and the
                                            // catch below turns the token into "?[...]". The list's
                                            // web and site were left open for this link.
                                            SPList surveyList = GetSurveyByEnabledId(rauEnabledSurveyId);
                                            using (SPSite surveySite = surveyList.ParentWeb.Site)
                                            using (SPWeb surveyWeb = surveyList.ParentWeb)
                                            {
                                                // Links to the survey list's new-item form, built
                                                // while the web is still open.
                                                surveyLink = $"{surveyWeb.Url}/Lists/{surveyList.RootFolder.Name}/NewForm.aspx";
                                            }
                                            replacementValue = string.Format("<a href='{0}'{1}>{2}</a>", surveyLink, imgstyle, tags[1]);
                                            Diagnostics.TraceToDeveloper(String.Format("[a:displayname:<SURVEY>]: generated html: {0}", replacementValue), 0, TraceSeverity.Verbose, ref rauLogger, traceDetails);
                                            break;
                                        default:
                                            Diagnostics.TraceToDeveloper(String.Format(" ListColumnSubstitute unrecognised token: {0}", tags[2]), 0, TraceSeverity.Medium, ref rauLogger, traceDetails);
                                            break;
                                    }


                                }
                                else
                                {
                                    // Without a keyword, "A:" takes the href from the URL column
                                    // named by the second tag and the link text from the third
                                    // tag's column. Anything else links to the item itself with
                                    // the second tag as literal text, so "[a:Open:Title]" shows
                                    // "Open".
                                    if (columnNameValue.StartsWith("A"))
                                    {
                                        replacementValue = null;
                                        sPField = li.Fields.GetField(tags[1]);

                                        // A non-URL column leaves null, and an empty URL column
                                        // gives "".
                                        if (sPField.Type == SPFieldType.URL)
                                        {
                                            replacementValue = "";

                                            if (li[tags[1]] != null)
                                            {
                                                spFieldUrlValue = new SPFieldUrlValue(li[tags[1]].ToString());
                                                replacementValue = string.Format("<a href='{0}'{1}>{2}</a>", SPHttpUtility.HtmlUrlAttributeEncode(spFieldUrlValue.Url), imgstyle, SPHttpUtility.HtmlEncode(GetColumnValue(li, tags[2])));
                                            }
                                        }
                                    }
                                    else
                                    {
                                        replacementValue = string.Format("<a href='{0}'{1}>{2}</a>", SPHttpUtility.HtmlEncode(string.Format("{0}/{1}", li.Web.Url, li.Url.Replace(" ", "%20"))), imgstyle, tags[1]);
                                        Diagnostics.TraceToDeveloper(String.Format("[a:displayname:columname]: li.url: {0}", li.Url), 0, TraceSeverity.Verbose, ref rauLogger, traceDetails);
                                        Diagnostics.TraceToDeveloper(String.Format("[a:displayname:columname]: generated html: {0}", replacementValue), 0, TraceSeverity.Verbose, ref rauLogger, traceDetails);
                                    }
                                }

                                break;

                            default:
                                break;
                        }
                        break;

                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                /// There is a problem with one or more of the substitution rules
                String s = String.Format("ListColumnSubstitute exception during substitution of {0} - {1} {2}", columnNameValue, ex.Message, ex.StackTrace);
                // Logged as critical with event id 4800. replacementValue keeps whatever it held
                // when the throw happened: null marks the token with "?", while a value already
                // set to "" stays empty.
                Diagnostics.LogToOperations(s, 4800, EventSeverity.ErrorCritical, ref rauLogger, traceDetails);
            }

            Diagnostics.TraceToDeveloper(String.Format(" ListColumnSubstitute Token: {0}, ColumnName:{1} Value: {2}", m.Value, columnNameValue, (replacementValue != null ? replacementValue : "null")), 0, TraceSeverity.Verbose, ref rauLogger, traceDetails);
            // The regex also matches mixed brackets such as "[Name}", which come back unchanged.
            // Matched pairs get their value, or "?" plus the token when there is none.
            if ((m.Value.StartsWith("[") && m.Value.EndsWith("]")) || (m.Value.StartsWith("{") && m.Value.EndsWith("}")))
            {
                if (replacementValue == null)
                    return "?" + m.Value;

                return replacementValue;
            }

            return m.Value;
        }

        /// <summary>
        /// Returns null when no row is found or when the query or lookup fails; failures are logged
        /// with event id 9800. With several rows, the last one read wins. The list's web and site
        /// are left open: the caller disposes them.
        /// </summary>
        private SPList GetSurveyByEnabledId(int surveyId)
        {
            SPList surveyList = null;
            // The client supplies both the database connection string and the location lookup for
            // each row.
            var service = new ZenveraForSharePointServiceClient();
            using (SqlConnection sqlConn = new SqlConnection(service.GetServiceApplicationDatabaseConnectionString()))
            {
                sqlConn.Open();
                using (SqlCommand sqlComm = new SqlCommand("SELECT SurveyLocationId FROM rauEnabledSurveys WHERE Id = @Id"))
                {                  
                    sqlComm.CommandType = CommandType.Text;
                    sqlComm.Connection = sqlConn;
                    // Binds the rauEnabledSurveyId field that ParseForListColumn set for this
                    // substitution.
                    sqlComm.Parameters.AddWithValue("@Id", rauEnabledSurveyId);

                    try
                    {
                        using (SqlDataReader reader = sqlComm.ExecuteReader())
                        {
                            if (reader.HasRows)
                            {
                                while (reader.Read())
                                {
                                    // The column must come back as a uniqueidentifier; a null or
                                    // other type throws here and is caught below.
                                    Guid locationGuid = (Guid)reader[reader.GetOrdinal("SurveyLocationId")];
                                    Location location = service.GetLocation(locationGuid);                                   
                                    // Opens the site and web from the location's ids, and the list
                                    // is taken from that web.
                                    SPSite site = new SPSite(location.SiteId);
                                    SPWeb web = site.OpenWeb(location.WebId);
                                    surveyList = web.Lists[location.ListId];
                                }


                            }

                            reader.Close();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Log
                        var logErrorMessage = string.Format("SNO EXCEPTION: {0} {1}", ex.Message, ex.StackTrace);
                        Diagnostics.LogToOperations(logErrorMessage, 9800, EventSeverity.ErrorCritical, ref rauLogger, traceDetails);
                    }
                }
            }
            return surveyList;
        }

        /// <summary>
        /// Formats field based on type and returns value from the list item
        /// </summary>
        /// <returns></returns>
        private string GetColumnValue(SPListItem li, string columnNameValue)
        {
            string returnString;
            // A trailing character count, LOGIN(x) or LOGIN(x,y), is not part of the column name.
            string varString = columnNameValue.LastIndexOf(')') == columnNameValue.Length - 1 ? columnNameValue.Substring(0, columnNameValue.LastIndexOf('(')) : columnNameValue;

            SPField sPField = li.Fields.GetField(varString);
            switch (sPField.Type)
            {
                case SPFieldType.DateTime:
                    XmlDocument doc = new XmlDocument();
                    // Reads the field's schema XML for its Format attribute; when the attribute is
                    // missing, xmlFormat is null and the next switch throws.
                    doc.LoadXml(sPField.SchemaXml);

                    XmlNode node = doc.DocumentElement;
                    XmlAttribute xmlFormat = node.Attributes["Format"];

                    int format;
                    // Any format other than "DateTime" renders as date only.
                    switch (xmlFormat.Value)
                    {
                        case "DateOnly":
                            format = (int)SPDateFormat.DateOnly;
                            break;
                        case "DateTime":
                            format = (int)SPDateFormat.DateTime;
                            break;
                        default:
                            format = (int)SPDateFormat.DateOnly;
                            break;
                    }

                    SPWeb web = li.ParentList.ParentWeb;
                    // The stored value is reparsed from its string form, the web's local time, and
                    // rendered by SPUtility.FormatDate for the item's web, which takes UTC.
                    DateTime dtColumn = DateTime.Parse(li[varString].ToString());
                    returnString = SPUtility.FormatDate(li.ParentList.ParentWeb, web.RegionalSettings.TimeZone.LocalTimeToUTC(dtColumn), (SPDateFormat)format);
                    break;
                case SPFieldType.Lookup:
                    // Lookup values are stored as id;#text, and only the text part is returned.
                    SPFieldLookupValue spFieldLookup = new SPFieldLookupValue(li[varString].ToString());
                    returnString = spFieldLookup.LookupValue;
                    break;
                case SPFieldType.Text:
                    // An empty Title falls back to FileLeafRef, the file name; any other empty
                    // text column throws on ToString.
                    if ((varString == "Title") && (li[varString] == null))
                    {
                        returnString = li["FileLeafRef"].ToString();
                        break;
                    }
                    returnString = li[varString].ToString();
                    break;
                case SPFieldType.Calculated:
                    // Calculated values come as type;#value, so "float;#12.5" gives "12.5".
                    if (li[varString].ToString().IndexOf(";#") >= 0)
                    {
                        returnString = li[varString].ToString().Split(new string[] { ";#" }, StringSplitOptions.None)[1];
                        break;
                    }
                    // Returns at once, so a trailing (x) or (x,y) count is not applied to such
                    // values.
                    return li[varString].ToString();
                case SPFieldType.User:
                    SPFieldUserValue spFieldUser = new SPFieldUserValue(li.ParentList.ParentWeb, (li[varString] as String));
                    returnString = spFieldUser.User.Name;
                    break;
                case SPFieldType.URL:
                    SPFieldUrlValue spFieldUrlValue = new SPFieldUrlValue(li[varString].ToString());
                    // URL columns give their description text, not the address.
                    returnString = spFieldUrlValue.Description;
                    break;
                default:
                    returnString = li[varString].ToString();
                    break;
            }

            /// trailing characters have been asked for ... LOGIN(x) or LOGIN(x,y)
            if (columnNameValue.LastIndexOf(')') == columnNameValue.Length - 1)
            {
                // With the value "Administrator", "Login(3)" keeps the first 3 characters, "Adm".
                // "Login(2,4)" takes 4 characters from index 2, "mini". A count beyond the value's
                // length throws.
                Regex regCount = new Regex("[\\(](?<substring>[0-9,]*)[\\)]");
                Match mvarCount = regCount.Match(columnNameValue);
                string[] varLengths = mvarCount.Groups["substring"].Value.Split(',');
                if (varLengths.Length == 1)
                {
                    returnString = returnString.Substring(0, int.Parse(varLengths[0]));
                }
                else
                {
                    returnString = returnString.Substring(int.Parse(varLengths[0]), int.Parse(varLengths[1]));
                }
            }
            return returnString;
        }

        /// <summary>
        /// Passed by reference into every Diagnostics call; the constructor sets it up.
        /// </summary>
        RAULogger rauLogger;
        /// <summary>
        /// -1 means no survey; each ParseForListColumn call overwrites it.
        /// </summary>
        private int rauEnabledSurveyId = -1;

        private SPFieldUserValue approver;
    }
}
