namespace Zenvera.Service
{
  using System;
  using System.Linq;
  using Microsoft.SharePoint;
  using System.Data.SqlClient;

  public static class InheritanceResolution
  {
    /// <summary>
    /// Entry k is the default for column 20 + k, so these 19 entries cover columns 20 to 38.
    /// Padding beyond column 38 would index past the end.
    /// </summary>
    static string[] surveyDefaults = new string[] {"", "", "", "false", "", "", "", "false",
                                                      "0", "0", "0", "", "", "false", "", "",
                                                      "false", "false", "" };

    /// <summary>
    /// Initialise the targeted set of source reading categories that
    /// are attached to the email templates with the predefined columns.
    /// </summary>
    /// <param name="sourceReadingCategory"></param>
    private static void ReadEmailDefaultTemplates(ref SPFieldMultiColumnValue sourceReadingCategory, 
                                                  ref SPFieldMultiColumnValue sourceReadingCategoryColumnStates)
    {
      // Fills the fixed subject, body and rich-text slots for each mail type from the LanguageCode
      // 1033 templates.
      ZenveraForSharePointServiceClient client = new ZenveraForSharePointServiceClient();
      string connectionString = client.GetServiceApplicationDatabaseConnectionString();
      string[] e_mailEvents = { "INIT", "REMI", "OVER", "SURI", "SURR", "SURO", "NOTI" };
      int i = 0;

      // Defaults go in first so the template reads can overwrite them. A mail type with no row, or
      // whose read fails, keeps its defaults.
      InheritanceResolution.InitialiseDefaultValues(sourceReadingCategory);

      using (SqlConnection sqlConn = new SqlConnection(connectionString))
      {
        sqlConn.Open();
        while (i < e_mailEvents.Length)
        {
          string sql = "SELECT * FROM DefaultEMailTemplates WHERE LanguageCode = '1033' AND MailType = @MailType";
          using (SqlCommand sqlCmd = new SqlCommand(sql))
          {
            sqlCmd.CommandType = System.Data.CommandType.Text;
            sqlCmd.Connection = sqlConn;
            // i advances here, so the switch below must read e_mailEvents[i - 1].
            sqlCmd.Parameters.AddWithValue("@MailType", e_mailEvents[i++]);

            try
            {
              using (SqlDataReader sdr = sqlCmd.ExecuteReader())
              {
                if (sdr.HasRows)
                {
                  // Only the first matching template row is used.
                  if (sdr.Read())
                  {
                    switch (e_mailEvents[i - 1])
                    {
                      case "INIT":
                        // Initial off documents
                        sourceReadingCategory[(int)serviceConsts.ReadingCategoryFieldColumn.AcknowledgementBodyIsRichText] = ((bool)sdr[sdr.GetOrdinal("IsRichText")]).ToString();
                        sourceReadingCategory[(int)serviceConsts.ReadingCategoryFieldColumn.AcknowledgementBody] = (string)sdr[sdr.GetOrdinal("Body")];
                        sourceReadingCategory[(int)serviceConsts.ReadingCategoryFieldColumn.AcknowledgementSubject] = (string)sdr[sdr.GetOrdinal("Subject")];
                        break;
                      case "REMI":
                        // Reminder emails
                        sourceReadingCategory[(int)serviceConsts.ReadingCategoryFieldColumn.AcknowledgementReminderBodyIsRichText] = ((bool)sdr[sdr.GetOrdinal("IsRichText")]).ToString();
                        sourceReadingCategory[(int)serviceConsts.ReadingCategoryFieldColumn.AcknowledgementReminderBody] = (string)sdr[sdr.GetOrdinal("Body")];
                        sourceReadingCategory[(int)serviceConsts.ReadingCategoryFieldColumn.AcknowledgementReminderSubject] = (string)sdr[sdr.GetOrdinal("Subject")];
                        break;
                      case "OVER":
                        // Overdue Documents
                        sourceReadingCategory[(int)serviceConsts.ReadingCategoryFieldColumn.AcknowledgementOverdueBodyIsRichText] = ((bool)sdr[sdr.GetOrdinal("IsRichText")]).ToString();
                        sourceReadingCategory[(int)serviceConsts.ReadingCategoryFieldColumn.AcknowledgementOverdueBody] = (string)sdr[sdr.GetOrdinal("Body")];
                        sourceReadingCategory[(int)serviceConsts.ReadingCategoryFieldColumn.AcknowledgementOverdueSubject] = (string)sdr[sdr.GetOrdinal("Subject")];
                        break;
                      case "SURI":
                        // New Survey emails
                        sourceReadingCategory[(int)serviceConsts.ReadingCategoryFieldColumn.SurveyBodyIsRichText] = ((bool)sdr[sdr.GetOrdinal("IsRichText")]).ToString();
                        sourceReadingCategory[(int)serviceConsts.ReadingCategoryFieldColumn.SurveyBody] = (string)sdr[sdr.GetOrdinal("Body")];
                        sourceReadingCategory[(int)serviceConsts.ReadingCategoryFieldColumn.SurveySubject] = (string)sdr[sdr.GetOrdinal("Subject")];
                        break;
                      case "SURR":
                        // Reminder Survey emails
                        sourceReadingCategory[(int)serviceConsts.ReadingCategoryFieldColumn.SurveyReminderBodyIsRichText] = ((bool)sdr[sdr.GetOrdinal("IsRichText")]).ToString();
                        sourceReadingCategory[(int)serviceConsts.ReadingCategoryFieldColumn.SurveyReminderBody] = (string)sdr[sdr.GetOrdinal("Body")];
                        sourceReadingCategory[(int)serviceConsts.ReadingCategoryFieldColumn.SurveyReminderSubject] = (string)sdr[sdr.GetOrdinal("Subject")];
                        break;
                      case "SURO":
                        // Overdue Surveys
                        sourceReadingCategory[(int)serviceConsts.ReadingCategoryFieldColumn.SurveyOverdueBodyIsRichText] = ((bool)sdr[sdr.GetOrdinal("IsRichText")]).ToString();
                        sourceReadingCategory[(int)serviceConsts.ReadingCategoryFieldColumn.SurveyOverdueBody] = (string)sdr[sdr.GetOrdinal("Body")];
                        sourceReadingCategory[(int)serviceConsts.ReadingCategoryFieldColumn.SurveyOverdueSubject] = (string)sdr[sdr.GetOrdinal("Subject")];
                        break;
                      case "NOTI":
                        // Reading Notification email
                        sourceReadingCategory[(int)serviceConsts.ReadingCategoryFieldColumn.NotifyBodyIsRichText] = ((bool)sdr[sdr.GetOrdinal("IsRichText")]).ToString();
                        sourceReadingCategory[(int)serviceConsts.ReadingCategoryFieldColumn.NotifyBody] = (string)sdr[sdr.GetOrdinal("Body")];
                        sourceReadingCategory[(int)serviceConsts.ReadingCategoryFieldColumn.NotifySubject] = (string)sdr[sdr.GetOrdinal("Subject")];
                        break;
                      default:
                        break;
                    }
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
    }

    /// <summary>
    /// Initialises the default values for the multi column field.
    /// </summary>
    /// <param name="mcv"></param>
    internal static void InitialiseDefaultValues(SPFieldMultiColumnValue mcv)
    {
      // Reminder system defaults
      mcv[19] = "True";   // REMINDER_ENABLE
      // Every index here must be below the value's count, so at least 39 columns are required.
      mcv[6] = "False";   // USE_CONTROLLED_FILE - DEPRICATED
      mcv[23] = "False";  // Notify On Non Reading
      mcv[16] = "False";  // USE_RAU_DATA - DEPRICATED
      mcv[8] = "0";       // INITIAL_REMINDER_PERIOD
      mcv[9] = "0";       // OVERDUE_PERIOD
      mcv[7] = "0";       // REMINDER_PERIOD
      mcv[5] = "False";   // RICH_TEXT_EMAIL_1
      mcv[12] = "False";  // RICH_TEXT_EMAIL_2
      mcv[15] = "False";  // RICH_TEXT_EMAIL_3
      mcv[38] = "False";  // RICH_TEXT_EMAIL_4

      // Survey system defaults.
      mcv[30] = "0";      // SURVEY_INITIATION_PERIOD
      mcv[31] = "0";      // SURVEY_OVERDUE_PERIOD
      mcv[29] = "0";      // SURVEY_REMINDER_PERIOD
      mcv[27] = "False";  // RICH_TEXT_EMAIL_21
      mcv[34] = "False";  // RICH_TEXT_EMAIL_24
      mcv[37] = "False";  // RICH_TEXT_EMAIL_27
    }

    /// <summary>
    /// Resolve the inheritance, an 'inherits' property is attached to
    /// every 'Reading Category' that instructs the reader 
    /// </summary>
    /// <param name="depth"></param>
    /// <param name="target"></param>
    /// <param name="inherits"></param>
    public static void ResolveInheritance(int depth,
                                          ref SPListItem target,
                                          string inherits,
                                          ref SPFieldMultiColumnValue targetReadingCategoryColumnStates, 
                                          ref SPFieldMultiColumnValue targetInheritedColumnValues)
    {
      // Should initialise the sourceReadingCategory attributes to:
      // A new MultiColumnField entry initialised with the number of fields
      // ReadingCategoryFieldColumn items
      SPFieldMultiColumnValue sourceReadingCategory = null;

      // Should initialise the sourceReadingCategoryColumnStates attributes to:
      // A new MultiColumnField entry initialised with the number of fields
      // ReadingCategoryFieldColumn items
      SPFieldMultiColumnValue sourceReadingCategoryColumnStates = null;

      // Every padded value and state list is sized to this column count.
      int columnCount = Enum.GetNames(typeof(serviceConsts.ReadingCategoryFieldColumn)).Length;
      SPListItemCollection email_templates = null;
      bool initialiseTargetItem = false;
      bool columnsInitialised = false;

      // A negative depth or a negative inherits value means there is no source item. A non-numeric
      // inherits value throws FormatException.
      SPListItem sourceItem =
        depth > -1 && int.Parse(inherits) >= 0 ?
        target.ParentList.Items.GetItemById(int.Parse(inherits)) : null;

      // The source itself inherits, so its own chain is resolved first, with the same state and
      // inherited-value lists.
      if (sourceItem != null && sourceItem["Inherits"] != null)
      {
        // we need to go down another level to find the source of our inheritance
        // or to find any lock downs on the values to be inherited.
        ResolveInheritance(depth + 1, ref sourceItem, sourceItem["Inherits"].ToString(), 
                           ref targetReadingCategoryColumnStates, ref targetInheritedColumnValues);
      }
      else if (depth < 0 ||
               int.Parse(inherits) == -2 ||
               sourceItem == null ||
               sourceItem.ContentType.Name != "Email templates reading category")
      {
        // if we are here, then we must be at the level where all email templates are considered to have inherited

        // resolve the ID of the inheritable email templates
        SPQuery query = new SPQuery();
        // CAML query for the items whose content type is the email templates reading category.
        query.Query = string.Format(@"<Where><Eq><FieldRef Name='ContentType' /><Value Type='Computed'>{0}</Value></Eq></Where>", "Email templates reading category");
        email_templates = target.ParentList.GetItems(query);
        // if we have resolved our inheritable email templates, then 
        // resolve our chain from there.

        if (email_templates.Count == 1 && inherits != "-2")
        {
          if (sourceItem == null)
          {
            columnsInitialised = true;
            initialiseTargetItem = true;
          }
          else
          {
            ResolveInheritance(depth + 1, ref sourceItem, email_templates[0].ID.ToString(),
                                ref targetReadingCategoryColumnStates, ref targetInheritedColumnValues);
          }
        }
        else
        {
          // otherwise initialise all of our items with the defaults and let
          // the user resolve our reading categories.
          initialiseTargetItem = true;
        }
      }
      else
      {
        // The source is the template item itself: defaults are merged first, then the stored
        // template values on the second pass.
        columnsInitialised = true;
        initialiseTargetItem = true;
      }

      // Every default column is marked as own data, so a target column that is not own data takes
      // the default value.
      if (initialiseTargetItem)
      {
        sourceReadingCategory = new SPFieldMultiColumnValue(columnCount);
        sourceReadingCategoryColumnStates = new SPFieldMultiColumnValue(columnCount);
        for (int i = 0; i < columnCount; i++)
        {
          // Default the column States of all of our default reading categories 
          // to Locked own its own data
          sourceReadingCategoryColumnStates[i] = ((int)(serviceConsts.ColumnState.IsOwnData)).ToString();
        }

        InheritanceResolution.ReadEmailDefaultTemplates(ref sourceReadingCategory, ref sourceReadingCategoryColumnStates);

        // FOR EVERY REMINDER CATEGORY
        sourceReadingCategory[(int)serviceConsts.ReadingCategoryFieldColumn.AcknowledgementBodyIsRichText] = "False";
        sourceReadingCategory[(int)serviceConsts.ReadingCategoryFieldColumn.AcknowledgementReminderBodyIsRichText] = "False";
        sourceReadingCategory[(int)serviceConsts.ReadingCategoryFieldColumn.AcknowledgementOverdueBodyIsRichText] = "False";
      }
      else if (sourceItem != null)
      {
        sourceItem = target.ParentList.Items.GetItemById(int.Parse(inherits));
        sourceReadingCategory = new SPFieldMultiColumnValue(sourceItem["rau_x0020_Reading_x0020_Category"].ToString());
        sourceReadingCategoryColumnStates = InheritanceResolution.GetReadingCategoryColumnStates(sourceReadingCategory);
      }

      /// If an invalid source hasn't been identified, bobble.
      if (sourceReadingCategory == null || sourceReadingCategoryColumnStates == null)
      {
        // Reached when no defaults were built and no source item was loaded.
        throw new ArgumentNullException("sourceReadingCategory || sourceReadingCategoryColumnStates");
      }

      SPFieldMultiColumnValue targetReadingCategory;

      // A target with no stored reading category starts from the defaults.
      if (target["rau_x0020_Reading_x0020_Category"] == null)
      {
        targetReadingCategory = new SPFieldMultiColumnValue(Enum.GetNames(typeof(serviceConsts.ReadingCategoryFieldColumn)).Length);
        InheritanceResolution.InitialiseDefaultValues(targetReadingCategory);
      }
      else
      {
        targetReadingCategory = new SPFieldMultiColumnValue(target["rau_x0020_Reading_x0020_Category"].ToString());
      }

      // Runs at most twice. The flags are cleared after the first pass, so the second pass always
      // breaks. It returns early when there is no next source.
      while (true)
      {
        while (sourceReadingCategory.Count < columnCount)
        {
          // To the end of the source, add extra entries as needed so there are the same as the number of entries in 
          // the user input as there are in reading category tabel
          sourceReadingCategory.Add(string.Empty);
          if (sourceReadingCategory.Count > 20)
          {
            sourceReadingCategory[sourceReadingCategory.Count - 1] = surveyDefaults[sourceReadingCategory.Count - 21];
          }
        }

        while (sourceReadingCategoryColumnStates.Count < columnCount)
        {
          sourceReadingCategoryColumnStates.Add(string.Empty);
        }

        while (targetReadingCategory.Count < columnCount)
        {
          //To the end of the target, add extra entries as needed so there are the same as the number of entries in 
          // the user input as there are in reading category tabel
          targetReadingCategory.Add(string.Empty);
          if (targetReadingCategory.Count > 20)
          {
            targetReadingCategory[targetReadingCategory.Count - 1] = surveyDefaults[targetReadingCategory.Count - 21];
          }
        }

        while (targetReadingCategoryColumnStates.Count < columnCount)
        {
          targetReadingCategoryColumnStates.Add(string.Empty);
        }

        // Look at every column in the target and resolve it against the source.
        for (int i = 0; i < sourceReadingCategory.Count; i++)
        {
          bool sourceInheritsValue;
          bool sourceLocked;
          bool sourceOwnData;

          GetColumnStates(sourceReadingCategoryColumnStates[i],
                          out sourceInheritsValue,
                          out sourceLocked,
                          out sourceOwnData);

          bool targetInheritsValue;
          bool targetLocked;
          bool targetOwnData;

          GetColumnStates(targetReadingCategoryColumnStates[i],
                          out targetInheritsValue,
                          out targetLocked,
                          out targetOwnData);

          // The target's own data wins. Its value is remembered as the inherited value, and the
          // source's lock is carried into its state.
          if (targetOwnData == true)
          {
            targetInheritedColumnValues[i] = targetReadingCategory[i];
            targetReadingCategoryColumnStates[i] =
                InheritanceResolution.SetColumnStates(false,
                                                    /* source isLocked */ sourceLocked,
                                                    /* own data */ true);
          }
          else if ((sourceOwnData == true && targetInheritsValue == true) ||
                   (sourceOwnData == true && targetOwnData == false) ||
                   (sourceInheritsValue == true && targetInheritsValue == false))
          {
            // We ALWAYS get the source value.
            // There can never be any circumstance where both users are allowed to own they're own data
            // TheSource MUST be in control.
            targetReadingCategory[i] = sourceReadingCategory[i];
            targetReadingCategoryColumnStates[i] =
                InheritanceResolution.SetColumnStates(/* we can't now be inheriting from anywhere */ true,
                                                   /* source isLocked */ sourceLocked,
                                                      /* own data */ false);
            // bloody legacy conversions.
            targetInheritedColumnValues[i] = targetReadingCategory[i];
            int val = -1; 
            // A numeric 0, an empty value or an empty div in the source resets the state to "0",
            // so the column is not marked as inherited.
            if (int.TryParse(sourceReadingCategory[i], out val) && val == 0)
            {
              // div 0's are bad, lets avoid teh instances
              targetReadingCategoryColumnStates[i] = "0";
            }
            else if (string.IsNullOrEmpty(sourceReadingCategory[i]) || sourceReadingCategory[i].ToLower() == "<div></div>")
            {
              targetReadingCategoryColumnStates[i] = "0";
            }
          }

          else if (sourceInheritsValue == true)
          {
            // Both sides inherit, so the target takes the value remembered on an earlier pass.
            if (targetInheritsValue == true)
            {
              targetReadingCategory[i] = targetInheritedColumnValues[i];
              targetReadingCategoryColumnStates[i] =
                  InheritanceResolution.SetColumnStates(/* we can't now be inheriting from anywhere */ true,
                                                     /* source isLocked */ sourceLocked,
                                                     /* own data */ false);
            }
          }
        }

        // Set the results back onto the target.
        target["rau_x0020_Reading_x0020_Category"] = targetReadingCategory.ToString();

        if (!initialiseTargetItem && !columnsInitialised)
        {
          // our target is resolved, quit.
          break;
        }
        // otherwise we need to load another source item to take the whole proccess one step further.
        initialiseTargetItem = false;
        columnsInitialised = false;
        SPListItem nextSourceItem;
        // The second pass uses the template item when one was found, otherwise the original source
        // item.
        if (email_templates == null || email_templates.Count == 0)
        {
          if (sourceItem == null)
          {
            return;
          }
          nextSourceItem = sourceItem;
        }
        else
        {
          nextSourceItem = email_templates[0];
        }
        sourceReadingCategory = new SPFieldMultiColumnValue(nextSourceItem["rau_x0020_Reading_x0020_Category"].ToString());
        sourceReadingCategoryColumnStates = InheritanceResolution.GetReadingCategoryColumnStates(sourceReadingCategory);
      }
    }

    /// <summary>
    /// Resolves what this field is controlling and passes this passes to the user.
    /// Your column states specify whether or not this is locked or unlocked and
    /// where or not you're inherited this value or you're own.
    /// </summary>
    /// <param name="columnPropertyValue"></param>
    public static void GetColumnStates(string columnPropertyValue,
                                       out bool inheritedValue,
                                       out bool isLocked,
                                       out bool isOwnData)
    {
      // An empty state means not inherited, not locked and not own data.
      inheritedValue = false;
      isLocked = false;
      isOwnData = false;
      if (string.IsNullOrEmpty(columnPropertyValue))
      {
        return;
      }
      // A non-numeric state throws FormatException. Unknown numbers leave all three flags false.
      int columnState = int.Parse(columnPropertyValue);

      switch (columnState)
      {
        case (int)serviceConsts.ColumnState.InheritedValue:
          inheritedValue = true;
          break;
        case (int)serviceConsts.ColumnState.IsLocked:
          isLocked = true;
          break;
        case (int)serviceConsts.ColumnState.IsLockedInheritedValue:
          inheritedValue = true;
          isLocked = true;
          break;
        case (int)serviceConsts.ColumnState.IsOwnData:
          isOwnData = true;
          break;
        case (int)serviceConsts.ColumnState.IsOwnDataIsInherited:
          // Own data cannot also be inherited, so this combination is rejected.
          throw new ArgumentException("GetColumnStates() cannot be 5");
        case (int)serviceConsts.ColumnState.IsLockedOwnData:
          isLocked = true;
          isOwnData = true;
          break;
        default:
          break;
      }
    }

    /// <summary>
    /// Builds the column state value from whether or not this is locked or unlocked and
    /// where or not you're inherited this value or you're own.
    /// </summary>
    /// <returns></returns>
    public static string SetColumnStates(bool inheritedValue,
                                          bool isLocked,
                                          bool isOwnData)
    {
      // Flags are added onto Unlocked: inherited +1, locked +2, own data +4. For example,
      // inherited and locked gives Unlocked + 3. Inherited together with own data yields the value
      // GetColumnStates rejects.
      int state = (int)serviceConsts.ColumnState.Unlocked;

      if (inheritedValue)
      {
        state += 1;
      }
      if (isLocked)
      {
        state += 2;
      }
      if (isOwnData)
      {
        state += 4;
      }

      return state.ToString();
    }

    /// <summary>
    /// Gets the reading categories column states as a set of column states.
    /// </summary>
    /// <param name="itemReadingCategory"></param>
    /// <returns></returns>
    public static SPFieldMultiColumnValue GetReadingCategoryColumnStates(SPFieldMultiColumnValue itemReadingCategory)
    {
      // Column states are kept as a comma-separated list in column 0. The commas are swapped for
      // the ";#" separator so the list parses, then padded with empties to the full column count.
      SPFieldMultiColumnValue columnStates = new SPFieldMultiColumnValue(itemReadingCategory[0].Replace(",", ";#"));
      int columnCount = Enum.GetNames(typeof(serviceConsts.ReadingCategoryFieldColumn)).Length;
      while (columnStates.Count < columnCount)
      {
        columnStates.Add("");
      }
      return columnStates;
    }
    /// <summary>
    /// Sets the reading category column states.
    /// </summary>
    /// <param name="columnStates"></param>
    /// <returns></returns>
    public static string SetReadingCategoryColumnStates(SPFieldMultiColumnValue columnStates)
    {
      // Inverse of GetReadingCategoryColumnStates: the ";#" separators go back to commas for
      // storage in column 0.
      return columnStates.ToString().Replace(";#", ",");
    }
  }
}
