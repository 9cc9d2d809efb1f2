/*
 * Installs a licence from an uploaded XML file and reports the outcome to the dialog hosting the
 * page. Page_Load looks up the button and upload controls and wires the click handler.
 * btnUpload_Click then does all the work on the postback. The name of the XML root element chooses
 * one of three service calls, which all receive the same three root attributes. The handler then
 * writes a script that passes a message string to window.frameElement.commitPopup.
 */
using System;
using Microsoft.SharePoint.WebControls;
using System.Web.UI.WebControls;
using System.IO;
using System.Xml;
using Zenvera.Service.Client;
using System.Web.UI;
using System.Web.Services;

namespace Zenvera.Service.Administration
{
    public class UploadLicence : LayoutsPageBase
    {
        protected Button btnUpload;
        protected FileUpload fileUpload;
        
        /// <summary>
        /// Binds the protected fields with FindControl and attaches the click handler, so it must
        /// run before btnUpload_Click can use fileUpload. If either control is not found, the null
        /// cast succeeds but the Click subscription throws.
        /// </summary>
        private void Page_Load(object sender, EventArgs e)
        {
            btnUpload = (Button)FindControl("btnUpload");
            fileUpload = (FileUpload)FindControl("fileUpload");

            btnUpload.Click += new EventHandler(btnUpload_Click);
        }

        [WebMethod(EnableSession = false)]
        private static string GotTheTime()
        {   
            return DateTime.Now.TimeOfDay.ToString();
        }

        private void btnUpload_Click(object sender, EventArgs e)
        {

            Button theButton = (Button) sender;
            // Disables whichever button raised the event, so the re-rendered page shows it as
            // disabled.
            theButton.Enabled = false;

            string js = string.Empty;

            if (fileUpload.HasFile)
            {
                System.IO.Stream fs = fileUpload.PostedFile.InputStream;
                byte[] fileBytes = new byte[fs.Length];

                // The whole stream is read into fileBytes and then rewound to position 0, so
                // XmlDocument.Load below parses from the start of the file instead of from the
                // end.
                int actualLen = fs.Read(fileBytes, 0, (int)fs.Length);
                fs.Position = 0;


                XmlDocument xd = new XmlDocument();
                // A null XmlResolver stops Load from fetching external DTDs or entities that the
                // file refers to.
                xd.XmlResolver = null;
                xd.Load(fs);

                // Passed as the trial argument to each of the three service calls, so every upload
                // through this page sends false.
                bool trial = false;

                string messageText = "Licence installed successfully";
                PIDServiceDataResult pidData = null;
                // "Zenvera", "ZenveraAdditionalUsers" and "ZenveraOptions" each pass PIDGuid, PID
                // and Users to their own Services method. Any other name leaves pidData null. A
                // missing attribute throws at .Value, and a non-numeric Users value makes
                // int.Parse throw.
                switch (xd.DocumentElement.Name)
                {
                    case "Zenvera":
                        pidData = Services.SetPIDServiceDataInternal(xd.DocumentElement.Attributes["PIDGuid"].Value, xd.DocumentElement.Attributes["PID"].Value, trial, int.Parse(xd.DocumentElement.Attributes["Users"].Value));
                        break;
                    case "ZenveraAdditionalUsers":
                        pidData = Services.SetAdditionalUsersServiceDataInternal(xd.DocumentElement.Attributes["PIDGuid"].Value, xd.DocumentElement.Attributes["PID"].Value, trial, int.Parse(xd.DocumentElement.Attributes["Users"].Value));
                        break;
                    case "ZenveraOptions":
                        pidData = Services.SetOptionsServiceDataInternal(xd.DocumentElement.Attributes["PIDGuid"].Value, xd.DocumentElement.Attributes["PID"].Value, trial, int.Parse(xd.DocumentElement.Attributes["Users"].Value));
                        break;
                    default:
                        messageText = string.Format("Licence file root element {0} is not recognised, licence not installed", xd.DocumentElement.Name);
                        break;
                }
                // Only a non-null result with LicenceIsValid false replaces the message. A null
                // result from the default branch keeps the unrecognised-root text, and a valid
                // result keeps the success text.
                if (pidData != null && pidData.LicenceIsValid == false)
                {   // error has occured look up message
                    messageText = string.Format("Licence installation error, reason code: {0}", pidData.LicenceErrorCode.ToString());
                }
                // How to close a modal dialog box - https://msdn.microsoft.com/en-us/library/ff460062.aspx
                js = string.Format("window.frameElement.commitPopup('{0}');", messageText);
            } else
            {
                // With no posted file, no parsing or service call happens; only this fixed message
                // goes back to the dialog.
                js = string.Format("window.frameElement.commitPopup('{0}');", "File upload HasFile was false?");
            }
            // The script tag is written directly into the response, so the message reaches the
            // dialog when the page renders.
            Response.Write(string.Format("<script type='text/javascript'>{0}</script>", js));

        }
    }
}
