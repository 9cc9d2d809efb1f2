/*
 * Creates two document libraries on the Central Administration root web and enables them for
 * reading categories through the host's actions, once per run. It then tests the shadow settings
 * list, its list forms and the document events the libraries queue. The setup results live in
 * static fields filled by Libraries, so every test after the first reuses the same libraries,
 * category ids and item snapshot. Tests therefore add their own documents and items rather than
 * expecting a fresh list. Items returns the host's text dump of the list, where each item begins
 * with "item <id> [" and each field is a "name = value" line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.SharePoint;
using Xunit;
using Zenvera.Service.CustomFields;

namespace Zenvera.Service.Tests
{
    /// <summary>
    /// Reading categories and document events, through the host run in process: libraries of the
    /// Central Administration root web (where the Zenvera feature is active) enabled behind the
    /// SDK's licence check, their shadow list edited through its list forms.
    /// </summary>
    public class ReadingCategoryTests
    {
        /// <summary>
        /// The shadow list that holds the reading categories.
        /// </summary>
        private static readonly string Categories = HostedFarm.CentralAdministration + "/Lists/rausettings";
        private static readonly string Procedures = HostedFarm.CentralAdministration + "/Procedures";
        private static readonly string Manuals = HostedFarm.CentralAdministration + "/Manuals";
        /// <summary>
        /// Filled by Libraries: the Procedures list's id and the reading category ids of the two
        /// libraries.
        /// </summary>
        private static string proceduresId;
        private static string proceduresCategory;
        private static string manualsCategory;
        /// <summary>
        /// Also serves as the run-once flag: it is null until Libraries has finished.
        /// </summary>
        private static string enabledItems;

        /// <summary>
        /// Two libraries enabled with their default categories, once; the shadow list's items as
        /// they were then.
        /// </summary>
        private static void Libraries()
        {
            // If an earlier call failed before enabledItems was set, the whole setup runs again.
            if (enabledItems != null)
            {
                return;
            }
            HostedFarm.ServiceApplication();
            HostedFarm.CentralAdministrationFeatures();
            string web = Uri.EscapeDataString(HostedFarm.CentralAdministration + "/");
            // The newlist output carries the new list's id in parentheses, and that id is
            // captured.
            proceduresId = Regex.Match(HostedFarm.Action("action=newlist&url=" + web + "&title=Procedures&listurl=Procedures&template=101&versioning=true"), @"\(([0-9a-f-]{36})\)").Groups[1].Value;
            HostedFarm.Action("action=newlist&url=" + web + "&title=Manuals&listurl=Manuals&template=101&versioning=true");
            string enabled = HostedFarm.Action("action=enablelibrary&defaults=true&list=" + Uri.EscapeDataString(Procedures));
            // The library is enabled behind the licence check, so the output must report the SDK
            // registration as refused. The new category id is read from the same output.
            Assert.Contains("LFSRegisterLibraryToShadowList refused", enabled);
            proceduresCategory = Regex.Match(enabled, @"library reading category (\d+)").Groups[1].Value;
            manualsCategory = Regex.Match(HostedFarm.Action("action=enablelibrary&defaults=true&list=" + Uri.EscapeDataString(Manuals)), @"library reading category (\d+)").Groups[1].Value;
            // Snapshot of the list straight after enabling; several tests read values from it.
            enabledItems = Items();
        }

        private static string Items()
        {
            return HostedFarm.Action("action=items&list=" + Uri.EscapeDataString(Categories));
        }

        /// <summary>The item's block of the shadow list's items.</summary>
        private static string Category(string id)
        {
            // Splitting on a newline plus "item " leaves blocks that begin with the id and " [".
            // First throws when no block has that id.
            return Items().Split(new[] { "\nitem " }, StringSplitOptions.None).First(block => block.StartsWith(id + " [", StringComparison.Ordinal));
        }

        private static string Document(string library, string action, string id, string more = "")
        {
            // The more argument is appended as it is, so callers pass fields that are already
            // escaped and begin with &.
            return HostedFarm.Action("action=" + action + "&list=" + Uri.EscapeDataString(library) + "&id=" + id + more);
        }

        private static string Upload(string library, string name)
        {
            // Returns the new item's id from the host's "as item" text, or an empty string when
            // that text is absent.
            return Regex.Match(HostedFarm.Action("action=upload&content=text&list=" + Uri.EscapeDataString(library) + "&name=" + name), @"as item (\d+)").Groups[1].Value;
        }

        [Fact]
        public void EnablingALibraryGivesItsSiteAndLibraryCategoriesTheirComputedColumns()
        {
            Libraries();
            // These values are read from the snapshot taken right after enabling, before any test
            // changes the list.
            Assert.Contains("Title = Site: Central Administration\n", enabledItems);
            Assert.Contains("rauNotifyPriority = 63\n", enabledItems);
            Assert.Contains("Title = Site: Central Administration > Library: Procedures\n", enabledItems);
            Assert.Contains("rauLevel2 = Library: Procedures\n", enabledItems);
            Assert.Contains("rauNotifyPriority = 115\n", enabledItems);
            Assert.Contains("Inherited_x0020_By = 1\n", enabledItems);
            // An inherited-by list must end with the Procedures category and then the Manuals
            // category, in the order Libraries enabled them.
            Assert.Matches("rau_inheritedBy = ([0-9]+,)*" + proceduresCategory + "," + manualsCategory + "\n", enabledItems);
        }

        [Fact]
        public void ACategoryIsAddedThroughTheNewFormWithItsParentAndContentTypePickers()
        {
            Libraries();
            // The ContentType query opens the new form for that kind of category. Its parent
            // picker lists the existing categories, each with its kind in parentheses.
            FormPage form = FormPage.Open(Categories + "/NewForm.aspx?ContentType=" + Uri.EscapeDataString("Content Type reading category"));
            Assert.Contains(">Site: Central Administration (Site reading category)</option>", form.Html);
            Assert.Contains(">Site: Central Administration &gt; Library: Procedures (Document Library reading category)</option>", form.Html);

            // Choosing parent 1 and raising the drop-down's postback makes the server fill the
            // content type picker. The value of the Document option is then read from the returned
            // HTML.
            form = form.Set("ddlInheritsFrom", "1").Post("field_rauInheritsContentType$ctl00$ddlInheritsFrom");
            string documentType = Regex.Match(form.Html, "<option value=\"([^\"]+)\">Document</option>").Groups[1].Value;
            int status;
            form.Set("ddlSelector", documentType).Submit("save", out status);
            // A 302 means the form saved and redirected; a refused save comes back as 200 with the
            // form, as a later test shows.
            Assert.Equal(302, status);
            string items = Items();
            Assert.Contains("Title = Site: Central Administration > Content Type: Document\n", items);
            Assert.Contains("rauNotifyPriority = 108\n", items);
        }

        [Fact]
        public void ACategoryOthersInheritIsNotDeletedAndALeafLeavesItsParent()
        {
            Libraries();
            // Item 1 is inherited by other categories, so the host's delete throws with the list's
            // message.
            string refused = Assert.Throws<InvalidOperationException>(() => Document(Categories, "deleteitem", "1")).Message;
            Assert.Contains("This item ReadingCategory cannot be deleted while it is inherited by other reading categories.", refused);

            // Fields are sent as f.<internal name>, with lookup values in ";#id;#text;#" form. The
            // reading category value is copied from the snapshot.
            string added = HostedFarm.Action("action=additem&list=" + Uri.EscapeDataString(Categories) + "&contenttype=" + Uri.EscapeDataString("Content Type reading category")
                + "&f.rauInheritsContentType=" + Uri.EscapeDataString(";#1;#Site: Central Administration (Site reading category);#")
                + "&f.rau_x0020_Reading_x0020_Category=" + Uri.EscapeDataString(Regex.Match(enabledItems, @"rau_x0020_Reading_x0020_Category = (;#[^\n]*)").Groups[1].Value));
            string id = Regex.Match(added, @"Added item (\d+)").Groups[1].Value;
            // The new leaf's id must come after Manuals' id in an inherited-by list. After the
            // delete, the trailing (,|\n) makes sure that only that exact id is gone, not a longer
            // one starting with the same digits.
            Assert.Matches("rau_inheritedBy = ([0-9]+,)*" + manualsCategory + ",([0-9]+,)*" + id + "\n", Items());
            Document(Categories, "deleteitem", id);
            Assert.DoesNotMatch("rau_inheritedBy = ([0-9]+,)*" + id + "(,|\n)", Items());
        }

        [Fact]
        public void ADocumentCategoryStillInheritsAfterItsDocumentChanges()
        {
            Libraries();
            // The web id comes from the snapshot's Site field. The document helper builds a lookup
            // value from a newly uploaded file's item id, the Procedures list id and that web id.
            string web = Regex.Match(enabledItems, "Site = ;#([0-9a-f-]{36})::").Groups[1].Value;
            Func<string, string> document = name => Uri.EscapeDataString(";#" + Upload(Procedures, name) + "::" + proceduresId + "::" + web + ";#" + name + " - Procedures (Central Administration);#");
            string added = HostedFarm.Action("action=additem&list=" + Uri.EscapeDataString(Categories) + "&contenttype=" + Uri.EscapeDataString("Document reading category")
                + "&f.rauInheritsDocument=" + Uri.EscapeDataString(";#" + proceduresCategory + ";#Procedures (Document Library reading category);#") + "&f.Document=" + document("first.txt")
                + "&f.rau_x0020_Reading_x0020_Category=" + Uri.EscapeDataString(Regex.Match(enabledItems, @"rau_x0020_Reading_x0020_Category = (;#[^\n]*)").Groups[1].Value));
            string id = Regex.Match(added, @"Added item (\d+)").Groups[1].Value;
            // The category is pointed at a second uploaded document. Its id must still be in the
            // Procedures category's inherited-by list, and \b stops a longer id from matching.
            Document(Categories, "updateitem", id, "&f.Document=" + document("second.txt"));
            Assert.Matches("rau_inheritedBy = ([0-9]+,)*" + id + @"\b", Category(proceduresCategory));
        }

        [Fact]
        public void TheCategoryFormRefusesANumberThatIsNotWhole()
        {
            Libraries();
            // A word in a whole-number field leaves the form on screen with status 200 and the
            // validation message.
            string html = FormPage.Open(Categories + "/EditForm.aspx?ID=1").Set("txtAcknowledgementDueDays", "two").Submit("save", out int status);
            Assert.Equal(200, status);
            Assert.Contains("Acknowledgement due days must be a whole number of 0 or more.", html);
        }

        [Fact]
        public void ARequiredParentOrTargetSavedWithoutAValueIsRefused()
        {
            // Each field is built without a parent field collection and marked required.
            // Validating a null value must then throw the field validation exception.
            Assert.Throws<SPFieldValidationException>(() => new rauReadingCategoryInheritsField(null, "lfsReadingCategoryInheritsSite", "Site inherits from") { Required = true }.GetValidatedString(null));
            Assert.Throws<SPFieldValidationException>(() => new rauReadingCategoryShadowItemSelectField(null, "lfsReadingCategorySites", "Site") { Required = true }.GetValidatedString(null));
        }

        [Fact]
        public void DocumentEventsAreQueuedForTheTimerJob()
        {
            Libraries();
            // One upload is followed by an update, check out, check in, check out and undo check
            // out. The query returns this document's event types in insertion order, and the
            // expected list holds four codes for these steps.
            string id = Upload(Procedures, "events.txt");
            Document(Procedures, "updateitem", id, "&f.Title=Events");
            Document(Procedures, "checkout", id);
            Document(Procedures, "checkin", id);
            Document(Procedures, "checkout", id);
            Document(Procedures, "undocheckout", id);

            List<int> events = HostedFarm.Query("SELECT EventType FROM dbo.Events E INNER JOIN dbo.Locations L ON L.Id = E.LocationId WHERE L.ListId = @ListId AND E.DocumentId = @DocumentId ORDER BY E.Id",
                "@ListId", proceduresId, "@DocumentId", int.Parse(id)).Select(row => Convert.ToInt32(row[0])).ToList();
            Assert.Equal(new[] { 1011, 1012, 1013, 1015 }, events);
        }

        [Fact]
        public void CheckInIsRefusedWhileTheTargetingCategoryRequiresAQuestionnaireOfItsOwn()
        {
            Libraries();
            string id = Upload(Manuals, "manual.txt");
            string category = Categories + "/EditForm.aspx?ID=" + manualsCategory;
            int status;
            // First the Manuals category stops being only a template and gets its own survey due
            // days; check in then still succeeds and makes version 2.0. Next the inherit box is
            // unticked, and the following check in must be refused until a questionnaire is set.
            FormPage.Open(category).Set("cbIsJustATemplate", null).Set("txtSurveyDueDays", "5").Submit("save", out status);
            Document(Manuals, "checkout", id);
            Assert.Contains("checkin /Manuals/manual.txt: version 2.0", Document(Manuals, "checkin", id));

            FormPage.Open(category).Set("cbInheritSurveyDueDays", null).Submit("save", out status);
            Document(Manuals, "checkout", id);
            string refused = Assert.Throws<InvalidOperationException>(() => Document(Manuals, "checkin", id)).Message;
            Assert.Contains("Item cannot be checked in as a Reading Questionnaire must be set for this document.", refused);
        }

        [Fact]
        public void TheLibraryGuardRefusesChangesWhenTheLibraryIsACopy()
        {
            Libraries();
            // Writes RAU_IDWhenEnabled on the library through the host's folderproperty action. A
            // random GUID makes the stored id differ from the list's own id, which the guard
            // reports as a changed list ID.
            string property = "action=folderproperty&name=RAU_IDWhenEnabled&list=" + Uri.EscapeDataString(Procedures) + "&value=";
            HostedFarm.Action(property + Guid.NewGuid());
            try
            {
                string refused = Assert.Throws<InvalidOperationException>(() => Upload(Procedures, "copy.txt")).Message;
                Assert.Contains("Lēgeris is active for this library but the list's ID has changed.", refused);
            }
            finally
            {
                // Writing the real list id back in finally lets later uploads to Procedures work
                // again.
                HostedFarm.Action(property + proceduresId);
            }
        }
    }
}
