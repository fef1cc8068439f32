/*
 * Discovers installed apps by scanning two base directories and tracks whether each one
 * autostarts. An app is a subdirectory whose name matches an executable file inside it, and each
 * becomes an ApplicationInfo with path, executable, optional description text and an IsActive
 * flag. An app counts as enabled when both <name>.start and <name>.stop entries exist in the
 * autostart directory. Enable creates these as symbolic links to a helper, and Disable deletes
 * them. GetInstalledApps calls IsEnabled for every app it registers, so IsActive reflects the
 * autostart directory at scan time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Mono.Unix;

namespace OBNELIN.SPICE3.Webinterface
{
    internal class ApplicationInfo
    {
        public string Name { get; internal set; }

        public string Path { get; internal set; }

        public string Executable { get; internal set; }

        /// <summary>
        /// Returns true if stop and start scripts for the app are available. False, if not.
        /// </summary>
        public bool IsActive { get; internal set; }

        public string Description { get; internal set; }

        public void Enable()
        {
            // Returns early on the cached flag, while the static Enable checks the autostart
            // directory again before creating links.
            if (IsActive)
                return;
            Spice3AppManager.Enable(this);
        }

        public void Disable()
        {
            Spice3AppManager.Disable(this);
        }
    }

    internal class Spice3AppManager
    {
        /// <summary>
        /// The directories are scanned in this order, so when both hold an app of the same name,
        /// the one under /opt/OBNELIN/SPICE3/apps is kept and the other is logged and skipped.
        /// </summary>
        private static readonly String[] _appBaseDirs = { Driver.Utils.HardwarePath("/opt/OBNELIN/SPICE3/apps") , Driver.Utils.HardwarePath("/home/spice3/binfiles") };
        private static readonly String _appAutostartDir = Driver.Utils.HardwarePath("/home/spice3/autostart");
        private static readonly String _autostartHelper = Driver.Utils.HardwarePath(@"/opt/OBNELIN/SPICE3/bin/autostartstop");
        private static readonly String _autostartFactoryHelper = Driver.Utils.HardwarePath(@"/opt/OBNELIN/SPICE3/bin/autostartstopfactory");


        /// <summary>
        /// Shared result store: each GetInstalledApps call clears and refills this same instance
        /// and returns it, so dictionaries handed out earlier change too.
        /// </summary>
        private static readonly Dictionary<String, ApplicationInfo> _apps = new Dictionary<string, ApplicationInfo>();

        #region App Information

        public static Dictionary<String, ApplicationInfo> GetInstalledApps()
        {
            _apps.Clear();
            try
            {
                foreach(var _appBaseDir in _appBaseDirs)
                {

                    // Missing base directories are skipped without a message.
                    if (Directory.Exists(_appBaseDir))
                    {
                        string[] appDirs = Directory.GetDirectories(_appBaseDir);
                        foreach (string appDir in appDirs)
                        {
                            ApplicationInfo appInfo = new ApplicationInfo();
                            appInfo.Path = appDir;
                            // For example, directory .../apps/demo gives Name "demo", and a file
                            // whose path ends in "demo", such as .../apps/demo/demo, is taken as
                            // its executable.
                            appInfo.Name = Path.GetFileName(appDir); //Directory name should also be the app name.
                            try
                            {
                                var appFiles = Directory.GetFiles(appDir);
                                foreach (string file in appFiles)
                                {
                                    if (file.EndsWith(appInfo.Name))
                                    {
                                        UnixFileInfo appFileInfo = new UnixFileInfo(file);
                                        // Only the owner execute bit is checked; a matching file
                                        // without it leaves the app unregistered.
                                        if (appFileInfo.FileAccessPermissions.HasFlag(FileAccessPermissions.UserExecute))
                                        {
                                            appInfo.Executable = file;
                                            // Called for its side effect of setting IsActive. If
                                            // it throws, this app is skipped through the per-app
                                            // catch below and the scan goes on.
                                            IsEnabled(appInfo);
                                            // TryAdd fails both for a second matching executable
                                            // in the same directory and for a same-named app in a
                                            // later base directory.
                                            if (!_apps.TryAdd(appInfo.Name, appInfo))
                                            {
                                                Console.WriteLine($"Found app '{appInfo.Name}', but already exist. Ignoring second app with the same name!");
                                            }
                                        }
                                        else
                                        {
                                            appInfo.Executable = null;
                                            Console.Error.WriteLine($"Found file '{file}' but is not executable!");
                                        }
                                    }

                                    // The description may come before or after the executable in
                                    // the listing. Because the registered dictionary entry is this
                                    // same object, the text shows up either way, but it is dropped
                                    // when no executable was registered.
                                    if (file.EndsWith("AppDescription.txt", StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        try
                                        {
                                            appInfo.Description = File.ReadAllText(file);
                                        }
                                        catch (Exception e)
                                        {
                                            Console.Error.WriteLine($"Unable to read description from '{file}'. {e}");
                                        }
                                    }
                                }


                            }
                            catch (Exception e)
                            {
                                // A failing app directory is logged and skipped, and scanning
                                // continues with the next directory.
                                Console.Error.WriteLine($"Error while scanning app {appInfo.Name}. {e}");
                            }
                        }
                    }

                }

            }
            catch (Exception e)
            {
                // An outer failure ends the scan and returns whatever was collected up to that
                // point.
                Console.Error.WriteLine($"Unable to scan for apps: {e}");
            }
            return _apps;
        }

        #endregion //App Information

        #region Enable/Disable/IsEnabled

        /// <summary>
        /// Check if the given app is enabled or not.
        /// </summary>
        /// <param name="appInfo">The app to check.</param>
        /// <returns>true is enabled, false if disabled. Throw exception on error.</returns>
        internal static bool IsEnabled(ApplicationInfo appInfo)
        {
            try
            {
                bool start = false, stop = false;
                // A missing autostart directory means no links exist, so the app is not enabled.
                if (!Directory.Exists(_appAutostartDir))
                {
                    appInfo.IsActive = false;
                    return false;
                }
                // Names are compared exactly and case-sensitively, so "Demo.start" does not count
                // for app "demo".
                var appFiles = Directory.GetFiles(_appAutostartDir);
                foreach (string file in appFiles)
                {
                    if (Path.GetFileName(file).Equals(appInfo.Name + ".start"))
                    {
                        start = true;
                    }
                    else if (Path.GetFileName(file).Equals(appInfo.Name + ".stop"))
                    {
                        stop = true;
                    }

                    if (start && stop)
                        break;
                }

                // Worked cases: both entries present gives true; neither gives false; only one
                // logs an error and returns false with IsActive left unchanged.
                if (start && stop)
                {
                    appInfo.IsActive = true;
                }
                else if( start ^ stop)
                {
                    Console.Error.WriteLine($"Start script for app '{appInfo.Name}' {(start ? "exists" : "does not exist")}, but stop script {(stop ? "exists" : "does not exist")}.");
                    return false;
                }
                else
                {
                    appInfo.IsActive = false;
                }

                return appInfo.IsActive;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"Unable to determine if app '{appInfo.Name}' is enabled or not: {e}");
                // Rethrown after logging, so callers see the original exception.
                throw;
            }
            
        }

        /// <summary>
        /// Enable the given app.
        /// </summary>
        /// <param name="appInfo">App to enable</param>
        internal static void Enable(ApplicationInfo appInfo)
        {
            // Rechecks the autostart directory instead of trusting IsActive, which also refreshes
            // IsActive.
            if (IsEnabled(appInfo))
                return;
            try 
            {
                // Apps whose path starts with the /opt location link to the factory helper, and
                // all others to the regular helper.
                UnixFileInfo autostartHelper = appInfo.Path.StartsWith(Driver.Utils.HardwarePath("/opt")) ? new UnixFileInfo(_autostartFactoryHelper) : new UnixFileInfo(_autostartHelper);
                // Each call creates a symbolic link at the given path that targets the helper
                // file; IsActive is set only after both links are created.
                autostartHelper.CreateSymbolicLink(_appAutostartDir + "/" + appInfo.Name + ".start");
                autostartHelper.CreateSymbolicLink(_appAutostartDir + "/" + appInfo.Name + ".stop");
                Console.WriteLine($"Enabled app {appInfo.Name}.");
                appInfo.IsActive = true;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"Unable to enable app '{appInfo.Name}': {e}");
                throw;
            }
        }

        /// <summary>
        /// Disable the given app.
        /// </summary>
        /// <param name="appInfo">App to disable.</param>
        internal static void Disable(ApplicationInfo appInfo)
        {
            try
            {
                var appFiles = Directory.GetFiles(_appAutostartDir);
                foreach (string file in appFiles)
                {
                    string fileName = Path.GetFileName(file);
                    // Only the two entries named for this app are removed, and IsActive becomes
                    // false even when neither existed.
                    if (fileName.Equals(appInfo.Name + ".start") || fileName.Equals(appInfo.Name + ".stop"))
                    {
                        File.Delete(file);
                    }
                }

                Console.WriteLine($"Disabled app '{appInfo.Name}'.");
                appInfo.IsActive = false;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"Unable to disable app '{appInfo.Name}': {e}");
                throw;
            }
        }

        #endregion //Enable/Disable/IsEnabled
    }


}
