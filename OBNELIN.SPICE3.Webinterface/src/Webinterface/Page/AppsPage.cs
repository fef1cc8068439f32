/*
 * Builds one table row per installed app that has an executable, shaped for the three-level
 * overload of PageBuilder.htmlPageAppendTable.
 */
using System.Collections.Generic;

namespace OBNELIN.SPICE3.Webinterface.Page
{
    class AppsPage
    {
        public List<List<List<string>>> GenerateAppList()
        {
            Dictionary<string, ApplicationInfo> appsInfo = Spice3AppManager.GetInstalledApps();
            List<List<List<string>>> appList = new List<List<List<string>>>();

            foreach (KeyValuePair<string, ApplicationInfo> appInfo in appsInfo)
            {
                if (!string.IsNullOrEmpty(appInfo.Value.Executable))
                {
                    // An empty description falls back to the name, so Name "Logger" gives "Logger
                    // app.<br />No description available."; a non-empty description gets two line
                    // breaks appended.
                    string description = string.IsNullOrEmpty(appInfo.Value.Description) ? appInfo.Value.Name + " app.<br />No description available." : appInfo.Value.Description + "<br /><br />";

                    // The first cell list holds a checkbox named by the app key, checked when the
                    // app is active, followed by the key as its label; the second list holds only
                    // the description.
                    appList.Add(new List<List<string>>
                    {
                        new List<string>
                        {
                            $"<input type=\"checkbox\" name=\"{appInfo.Key}\" value=\"on\" {(appInfo.Value.IsActive ? "checked" : "")}>",
                            appInfo.Key
                        },
                        new List<string>
                        {
                            description
                        }
                    });
                }
            }
            return appList;
        }
    }
}
