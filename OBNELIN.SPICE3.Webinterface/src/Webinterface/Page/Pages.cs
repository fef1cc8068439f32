/*
 * Builds the HTML of the web interface pages as strings and wraps it in a PageModel. CreatePage
 * asks Content for the body of the named page. A known name yields markup assembled from the page
 * generators and PageBuilder; an unknown one yields null, which CreatePage returns instead of a
 * model. The title, menu and login line are added around the body, and a non-empty error message
 * marks the model as errored.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using OBNELIN.SPICE3.Card;

namespace OBNELIN.SPICE3.Webinterface.Page
{
    /// <summary>
    /// The pages of the web interface: the menu shows the items in their order; CreatePage builds
    /// the model of an item, of the "settings" page or of a page shown after an action, and
    /// returns null for any other name.
    /// </summary>
    public class Pages
    {
        private const string _copyright = "Copyright OBNELIN GmbH";
        private readonly PageBuilder _builder = new PageBuilder();

        /// <summary>
        /// Menu entries in constructor order; each is also the page name its link points to under
        /// /secure/.
        /// </summary>
        public List<string> Items { get; }

        public Pages(params string[] items)
        {
            Items = items.ToList();
        }

        public PageModel CreatePage(string name, string user, string errorMessage = null)
        {
            // The body is built first, so an unknown name returns null before the card serial
            // number is read.
            string content = Content(name);
            if (content == null)
            {
                return null;
            }
            var title = $"SP-ICE 3 {EepromManager.GetCardSerialNumber()} - {name}";
            // Makes one link per item to /secure/ plus the item name, joined by " | "; items
            // status and apps give two links separated by one bar.
            var menu = string.Join(" | ", Items.Select(i => $"<a href=\"/secure/{i}\">{i}</a>"));
            var login = $"Logged in as {user} | <a href=\"/logout\">Logout</a>";
            var page = new PageModel(user, title, menu, content, _copyright, login, errorMessage);
            // Error is true for any non-empty message; null and the empty string leave it false.
            page.Error = !string.IsNullOrEmpty(errorMessage);
            return page;
        }

        private string Content(string name)
        {
            var sb = new StringBuilder();
            // Names are matched case-sensitively, so "Status" reaches the default branch and
            // yields null.
            switch (name)
            {
                case "status":
                    var status = new StatusPage();
                    var info = status.GenerateSpiceInfoList();
                    // The serial number becomes the first row of the SP-ICE 3 table, ahead of the
                    // generated rows.
                    info.Insert(0, new List<string> { "Serial number", EepromManager.GetCardSerialNumber() });
                    sb.Append(_builder.htmlPageAppendTitle("SP-ICE 3", TitleSize.H2));
                    sb.Append(_builder.htmlPageAppendTable(new List<string> { "Name", "Value" }, info));
                    sb.Append(_builder.htmlPageAppendTitle("System", TitleSize.H2));
                    sb.Append(_builder.htmlPageAppendTable(new List<string> { "Name", "Value" }, status.GenerateStatusList()));
                    sb.Append(_builder.htmlPageAppendTable(new List<string> { "Interface", "Type", "Address" }, status.GenerateEthernetInfo()));
                    sb.Append(_builder.htmlPageAppendTable(new List<string> { "Drive", "Format", "Device", "Available", "Free", "Total" }, status.GenerateDriveSpace()));
                    sb.Append(_builder.htmlPageAppendTable(new List<string> { "Boot" }, status.GenerateBootInfo()));
                    sb.Append(_builder.htmlPageAppendTable("Logs", status.GenerateAllLogsInfo()));
                    sb.Append(_builder.htmlPageAppendTextArea("Error log", status.GenerateErrorLogInfo()));
                    break;
                case "network":
                    // The network and settings pages share SettingsForm, which wraps the generated
                    // rows in one form with an Apply button.
                    sb.Append(SettingsForm(new NetworkSettingsPage().GenerateSpiceNetworkSettingsList()));
                    break;
                case "settings":
                    sb.Append(SettingsForm(new SettingsPage().GenerateSpiceGeneralSettingsList()));
                    break;
                case "apps":
                    // The app table sits between the form tags, so any form fields in its rows are
                    // posted to /secure/apps on Apply.
                    sb.Append("<form action=\"/secure/apps\" method=\"post\">");
                    sb.Append(_builder.htmlPageAppendTable(new List<string> { "App", "Description" }, new AppsPage().GenerateAppList()));
                    sb.Append("<button type=\"submit\">Apply</button></form>");
                    break;
                case "update":
                    sb.Append(_builder.htmlPageAppendText("Choose an update package (update-spice3-&lt;version&gt;.tar.bz2 or .tar.xz)."));
                    // The multipart/form-data encoding is needed for the browser to send the
                    // chosen file, which arrives under the field name upload.
                    sb.Append("<form action=\"/secure/update\" method=\"post\" enctype=\"multipart/form-data\">");
                    sb.Append("<input type=\"file\" name=\"upload\"><button type=\"submit\">Upload</button></form>");
                    break;
                case "reboot":
                    sb.Append(ActionForm("/secure/reboot", "Reboot the card"));
                    break;
                case "reset":
                    sb.Append(ActionForm("/secure/resetnetwork", "Reset the network settings"));
                    sb.Append(ActionForm("/secure/resetconfigs", "Reset the configurations"));
                    sb.Append(ActionForm("/secure/resetfactory", "Reset to factory settings"));
                    sb.Append(_builder.htmlPageAppendTitle("Password", TitleSize.H2));
                    sb.Append("<form action=\"/secure/changePwd\" method=\"post\">Old password <input type=\"password\" name=\"OldPwd\"> ");
                    sb.Append("New password <input type=\"password\" name=\"NewPwd\"> <button type=\"submit\">Change</button></form>");
                    break;
                // These pages are shown once an action has started; the reboot and all three reset
                // actions share one message.
                case "rebootactive":
                case "resetnetworkactive":
                case "resetconfigsactive":
                case "resetfactoryactive":
                    sb.Append(_builder.htmlPageAppendText("The card is rebooting. Please reload this page in a few minutes."));
                    break;
                case "updateactive":
                    sb.Append(_builder.htmlPageAppendText("The update package was uploaded and the update is running. The card reboots when it is done."));
                    break;
                // Unknown names end here without building any content.
                default:
                    return null;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Passes the nested lists unchanged to htmlPageAppendTable under the Setting and
        /// Description headers, inside a form with an Apply button.
        /// </summary>
        private string SettingsForm(List<List<List<string>>> settings)
        {
            return "<form action=\"/secure/network\" method=\"post\">"
                + _builder.htmlPageAppendTable(new List<string> { "Setting", "Description" }, settings)
                + "<button type=\"submit\">Apply</button></form>";
        }

        /// <summary>
        /// One form per action holding only an unnamed submit button, so pressing it sends a POST
        /// without form fields to the given action.
        /// </summary>
        private string ActionForm(string action, string text)
        {
            return $"<form action=\"{action}\" method=\"post\"><button type=\"submit\">{text}</button></form>";
        }
    }
}
