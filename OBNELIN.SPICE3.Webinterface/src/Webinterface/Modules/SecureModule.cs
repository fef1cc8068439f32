/*
 * Serves the authenticated "/secure" part of the card's web interface. It renders status pages,
 * bundles log and configuration files into a downloadable zip, and applies network, app and
 * password changes from posted forms. It also starts reboots and reset reboots, and hands uploaded
 * update images to a separate update daemon. Every route reads the signed-in user's name and
 * passes it to the shared Pages instance, which builds the view model. A null model becomes a 404.
 * Errors are mostly caught per step and written to the console or the update log, so one bad input
 * does not abort the rest of a request.
 */
namespace OBNELIN.SPICE3.Webinterface.Modules
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Diagnostics;
    using global::System.IO;
    using global::System.Linq;
    using global::System.Threading;
    using global::System.Linq.Expressions;
    using global::System.Text.RegularExpressions;
    using Nancy;
    using Nancy.Authentication.Forms;
    using Nancy.Responses;
    using Nancy.Security;
    using Nancy.Responses.Negotiation;
    using Page;
    using OBNELIN.SPICE3.Card;
    using OBNELIN.SPICE3.Webinterface;
    using SharpCompress.Archives;
    using SharpCompress.Common;
    using SharpCompress.Writers;

    /// <summary>
    /// Nancy module whose constructor registers all routes as lambdas; the version checks used by
    /// the update route are the only public methods besides the constructor.
    /// </summary>
    public class SecureModule : NancyModule
    {
        /// <summary>
        /// Source folders for the log archive (.log files, .json/.bak configs, power correction
        /// files) and the folder that uploaded update images are saved to.
        /// </summary>
        private static readonly string _logPath = Driver.Utils.HardwarePath("/home/spice3/log/");
        private static readonly string _configPath = Driver.Utils.HardwarePath("/home/spice3/procvarfiles/");
        private static readonly string _correctionPath = Driver.Utils.HardwarePath("/home/spice3/corrfiles/");
        private static readonly string _updatePath = Driver.Utils.HardwarePath("/var/updates/");
        /// <summary>
        /// Page factory shared by all routes; its Items list is indexed by position to choose the
        /// page that shows an error message.
        /// </summary>
        private Pages _pages;
        private SystemSettings _setting;
        private CardReset _cardreset;
        /// <summary>
        /// System log files added to the archive one by one, each checked for existence, because
        /// they do not sit in any of the folders scanned with WriteAll.
        /// </summary>
        private readonly string[] _additionalLogs = { Driver.Utils.HardwarePath("/var/log/daemon.log"), Driver.Utils.HardwarePath("/var/log/kern.log"), Driver.Utils.HardwarePath("/var/log/syslog") };
        /// <summary>
        /// Captures three dot-separated numbers after "-spice3-" and requires a .tar.bz2 or .tar.xz
        /// suffix; it is not anchored, so a match anywhere in the name counts. For
        /// "update-spice3-1.36.2.tar.xz" the groups are 1, 36 and 2.
        /// </summary>
        private readonly Regex _imageVerRevRegex = new Regex(@"[^-]+-spice3-(\d+)\.(\d+)\.(\d+).*\.tar\.(?:bz2|xz)", RegexOptions.IgnoreCase);

        /// <summary>
        /// The base path "/secure" prefixes every route below, so "/reboot" is served at
        /// "/secure/reboot".
        /// </summary>
        public SecureModule() : base("/secure")
        {
            _pages = new Pages("status", "network", "apps", "update", "reboot", "reset");
            _setting = new SystemSettings();
            _cardreset = new CardReset();

            // Nancy adds a before-hook that rejects unauthenticated requests to every route of
            // this module, which is why the handlers can read CurrentUser.Identity without a null
            // check.
            this.RequiresAuthentication();

            Get("/", x =>
            {
                var user = this.Context.CurrentUser.Identity.Name;

                // The root path shows the first entry of the page list.
                var page = _pages.CreatePage(_pages.Items[0], user);

                return View["webinterface", page];
            });

            // Builds the zip on disk under a fixed temp name, so each download overwrites the
            // previous archive, then streams that file back as an attachment.
            Get("/logdownload", _ =>
            {
                try
                {
                    // The download name combines the card serial number with a UTC round-trip
                    // ("o") timestamp, so successive archives get distinct names on the client.
                    var filename = string.Format("SP-ICE-3_{0}_log_{1}.zip", EepromManager.GetCardSerialNumber(), DateTime.UtcNow.ToString("o"));

                    // Write archive to a temporary location
                    var tmpfile = string.Format("{0}{1}", Path.GetTempPath(), "spice3logtmp.zip");
                    // The writer must be disposed before the response is built; closing the using
                    // blocks finishes the zip so the file read later is complete.
                    using (FileStream fs = File.Create(tmpfile))
                    using (var writer = WriterFactory.Open(fs, ArchiveType.Zip, CompressionType.Deflate))
                    {
                        // Write all files that are not inside any folder
                        foreach (var file in _additionalLogs)
                        {
                            // The if should catch non existent files, the try-catch should catch the other errors.
                            try
                            {
                                // Each extra log gets its own try so that an unreadable file is
                                // skipped without losing the remaining logs.
                                var file_info = new FileInfo(file);
                                // Entries are stored under the bare file name, so these logs sit
                                // at the archive root, not under their directory.
                                if (file_info.Exists) writer.Write(file_info.Name, file_info);
                                else Console.WriteLine("Excluding {0} from log archive because it does not exist!", file);
                            }
                            catch (Exception e)
                            {
                                Console.WriteLine("Excluding {0} from log archive because an exception occurred: {1}", file, e);
                            }
                        }
                        // Write all .log files of the log folder
                        try { writer.WriteAll(_logPath, "*.log", SearchOption.TopDirectoryOnly); }
                        catch (Exception e)
                        {
                            // Each folder is added in a separate try, so a missing or unreadable
                            // folder only drops its own files from the archive.
                            Console.WriteLine("Unable to add {0} to log archive because an exception occurred: {1}", _logPath, e);
                        }
                        // And now also the config files
                        try
                        {
                            // Both patterns share one try, so if the .json pass throws, the .bak
                            // files are skipped too.
                            writer.WriteAll(_configPath, "*.json", SearchOption.TopDirectoryOnly);
                            writer.WriteAll(_configPath, "*.bak", SearchOption.TopDirectoryOnly);
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine("Unable to add {0} to log archive because an exception occurred: {1}", _configPath, e);
                        }
                        // Only the power correction files are added to the log archive
                        try { writer.WriteAll(_correctionPath, "power*.*", SearchOption.TopDirectoryOnly); }
                        catch (Exception e)
                        {
                            Console.WriteLine("Unable to add {0} to log archive because an exception occurred: {1}", _correctionPath, e);
                        }
                    }
                    // The stream factory opens the temp file only when Nancy writes the body. The
                    // MIME type comes from the download name's .zip extension.
                    return new StreamResponse(() => File.OpenRead(tmpfile), MimeTypes.GetMimeType(filename)).AsAttachment(filename);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                    // Any failure outside the per-folder catches, such as reading the serial
                    // number or creating the temp file, ends as 400 without an archive.
                    return HttpStatusCode.BadRequest;
                }
            });

            // Any other single segment is treated as a page name; CreatePage returns null for
            // names it does not know, which becomes 404.
            Get("/{page}", parameters =>
            {
                var user = this.Context.CurrentUser.Identity.Name;

                PageModel page = _pages.CreatePage(parameters.page, user);

                if (page == null)
                {
                    return HttpStatusCode.NotFound;
                }

                return View["webinterface", page];
            });

            // Changes the password only when the posted old password validates, but logs the user
            // out and redirects to the root in either case, so a failed change gives no separate
            // error.
            Post("/changePwd", x =>
            {
                string user = this.Context.CurrentUser.Identity.Name;
                string userName = user;
                
                // ValidateUser returns a nullable value; HasValue is the only success test used
                // here.
                if (UserDatabase.ValidateUser(userName, (string)Request.Form.OldPwd).HasValue)
                {
                    string name = user;
                    UserDatabase.ChangePassword(name, (string)Request.Form.NewPwd);
                }

                return this.LogoutAndRedirect("~/");
            });

            // Refuses the reboot when the marker file exists, otherwise runs "sudo /sbin/shutdown
            // -r now" without waiting and answers with the "rebootactive" page while the shutdown
            // proceeds.
            Post("/reboot", x =>
            {
                var user = this.Context.CurrentUser.Identity.Name;

                // simulate a ro file system
                try
                {
                    // Throwing inside the try routes the marker-file case into the same catch that
                    // renders the error text on the page at Items[4].
                    if (File.Exists(Driver.Utils.HardwarePath("/media/fat/donottouch")))
                        throw new InvalidOperationException("Not allowed to touch '/media/fat'");
                }
                catch (Exception ex)
                {
                    var pageEx = _pages.CreatePage(_pages.Items[4], user, ex.Message);
                    if (pageEx == null)
                    {
                        return HttpStatusCode.NotFound;
                    }

                    return View["webinterface", pageEx];
                }
                
                try
                { 
                    // The process is started and not awaited; a failure to launch sudo is the only
                    // error caught here, and it returns 500.
                    Process proc = new Process();
                    ProcessStartInfo procStartInfo = new ProcessStartInfo();
                    procStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    procStartInfo.FileName = "sudo";
                    procStartInfo.Arguments = " /sbin/shutdown -r now";
                    proc.StartInfo = procStartInfo;
                    proc.Start();

                    var page = _pages.CreatePage("rebootactive", user);

                    if (page == null)
                    {
                        return HttpStatusCode.NotFound;
                    }

                    return View["webinterface", page];
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                    return HttpStatusCode.InternalServerError;
                }
            });

            // Applies each network field separately: UPnP flag, connection limit, IP and netmask
            // of both interfaces, then the default gateway. A field that fails to parse is logged
            // and left unchanged while the others still apply.
            Post("/network", x =>
            {
                try
                {
                    var user = this.Context.CurrentUser.Identity.Name;

                    string upnp = (string)Request.Form.upnp;
                    // An HTML checkbox posts "on" when ticked and nothing when not, so a missing
                    // field (null) means disabled.
                    bool upnpEnabled = (upnp != null && upnp.Trim() == "on");
                    // Settings are written only when they differ from the current value, so a
                    // resubmitted form leaves unchanged values alone.
                    if (upnpEnabled != _setting.UpnpEnabled)
                    {
                        _setting.UpnpEnabled = upnpEnabled;
                    }

                    string connections = (string)Request.Form.connections;
                    try
                    {
                        // A missing field makes Trim throw and text such as "abc" makes
                        // Convert.ToInt32 throw; both are logged and the old limit is kept.
                        int connectionLimit = Convert.ToInt32(connections.Trim());
                        if (connectionLimit != _setting.ConnectionLimit)
                        {
                            _setting.ConnectionLimit = connectionLimit;
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine("Could not read connectionLimit input \"{0}\". Error is {1}.", connections, ex);
                    }

                    // Interface 0 reads field ip0 and interface 1 reads ip1; a missing field
                    // throws in Trim and only that interface is skipped.
                    for (int i = 0; i < 2; ++i)
                    {
                        string input = i == 0 ? (string)Request.Form.ip0 : (string)Request.Form.ip1;

                        try
                        {
                            input = input.Trim();
                            if (input != _setting.GetIp(i))
                            {
                                _setting.SetIp(i, input);
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.Error.WriteLine("Could not read ip of interface {0} \"{1}\". Error is {2}.", i, input, ex);
                        }
                    }

                    for (int i = 0; i < 2; ++i)
                    {
                        string input = i == 0 ? (string)Request.Form.nm0 : (string)Request.Form.nm1;

                        try
                        {
                            input = input.Trim();
                            if (input != _setting.GetNetmask(i))
                            {
                                _setting.SetNetmask(i, input);
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.Error.WriteLine("Could not read ip of interface {0} \"{1}\". Error is {2}.", i, input, ex);
                        }
                    }

                    // Runs after the IP loop, so it checks the addresses just submitted. The
                    // gateway goes to the first interface whose IP text does not contain "DHCP"
                    // (case-insensitive), and the break stops there. If both are DHCP, the gateway
                    // is not touched. If gw is missing, the exception is logged and the loop moves
                    // to the next interface.
                    for (int i = 0; i < 2; ++i)
                    {
                        if (!_setting.GetIp(i).ToUpper().Contains("DHCP"))
                        {
                            string gw = (string)Request.Form.gw;
                            try
                            {
                                gw = gw.Trim();
                                if (gw != _setting.GetDefaultGateway())
                                {
                                    _setting.SetDefaultGateway(gw);
                                }
                                // set only first NIC
                                break;
                            }
                            catch (Exception ex)
                            {
                                Console.Error.WriteLine("Could not read default gateway \"{0}\". Error is {1}.", gw, ex);
                            }
                        }
                    }

                    var page = _pages.CreatePage("network", user);
                    if (page == null)
                    {
                        return HttpStatusCode.NotFound;
                    }

                    return View["webinterface", page];
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                    // Any failure outside the per-field catches returns the non-standard status
                    // 444.
                    return (HttpStatusCode)444;
                }
            });

            // Form keys are the installed app names; each app is enabled when its checkbox posted
            // "on" and disabled when the key is absent, and only apps whose state differs are
            // switched.
            Post("/apps", x =>
            {
                try
                {
                    var user = this.Context.CurrentUser.Identity.Name;
                    foreach (var nameAppPair in Spice3AppManager.GetInstalledApps())
                    {
                        try
                        {
                            dynamic value;
                            // TryGetValue is used because a missing key means an unticked box;
                            // value is set to null so the cast below yields null and the app
                            // counts as inactive.
                            if (!((DynamicDictionary)Request.Form).TryGetValue(nameAppPair.Key, out value)) value = null;
                            string active = (string)value;
                            bool isActive = (active != null && active.Trim() == "on");
                            if (isActive != nameAppPair.Value.IsActive)
                            {
                                if (isActive)
                                    nameAppPair.Value.Enable();
                                else
                                    nameAppPair.Value.Disable();
                            }
                        }
                        catch (Exception e)
                        {
                            // Each app is switched in its own try, so one failing Enable or
                            // Disable does not stop the rest.
                            Console.Error.WriteLine($"Could not enable/disable app {nameAppPair.Key}: {e}");
                        }
                    }

                    var page = _pages.CreatePage("apps", user);
                    if (page == null)
                    {
                        return HttpStatusCode.NotFound;
                    }

                    return View["webinterface", page];
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                    return (HttpStatusCode)444;
                }
            });

            // The three reset routes share one pattern: Touch a named reset marker, show its error
            // message on the page at Items[5] if that throws, otherwise reboot and show the
            // matching "...active" page.
            Post("/resetnetwork", x =>
            {
                var user = this.Context.CurrentUser.Identity.Name;

                try
                {
                    // If this throws, the reboot below is never started.
                    _cardreset.Touch("resetnetwork");
                }
                catch (Exception ex)
                {
                    var page = _pages.CreatePage(_pages.Items[5], user, ex.Message);

                    if (page == null)
                    {
                        return HttpStatusCode.NotFound;
                    }

                    return View["webinterface", page];
                }

                try
                {
                    Process proc = new Process();
                    ProcessStartInfo procStartInfo = new ProcessStartInfo();
                    procStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    procStartInfo.FileName = "sudo";
                    procStartInfo.Arguments = " /sbin/shutdown -r now";
                    proc.StartInfo = procStartInfo;
                    proc.Start();
                    
                    var page = _pages.CreatePage("resetnetworkactive", user);

                    if (page == null)
                    {
                        return HttpStatusCode.NotFound;
                    }

                    return View["webinterface", page];
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                    return HttpStatusCode.InternalServerError;
                }
            });

            // Same flow as the network reset, with the "resetconfigs" marker and the
            // "resetconfigsactive" page.
            Post("/resetconfigs", x =>
            {
                var user = this.Context.CurrentUser.Identity.Name;

                try
                {
                    _cardreset.Touch("resetconfigs");
                }
                catch (Exception ex)
                {
                    var page = _pages.CreatePage(_pages.Items[5], user, ex.Message);

                    if (page == null)
                    {
                        return HttpStatusCode.NotFound;
                    }

                    return View["webinterface", page];
                }

                try
                {
                    Process proc = new Process();
                    ProcessStartInfo procStartInfo = new ProcessStartInfo();
                    procStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    procStartInfo.FileName = "sudo";
                    procStartInfo.Arguments = " /sbin/shutdown -r now";
                    proc.StartInfo = procStartInfo;
                    proc.Start();
                    
                    var page = _pages.CreatePage("resetconfigsactive", user);

                    if (page == null)
                    {
                        return HttpStatusCode.NotFound;
                    }

                    return View["webinterface", page];
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                    return HttpStatusCode.InternalServerError;
                }
            });

            // Same flow again, with the "resetfactory" marker and the "resetfactoryactive" page.
            Post("/resetfactory", x =>
            {
                var user = this.Context.CurrentUser.Identity.Name;

                try
                {
                    _cardreset.Touch("resetfactory");
                }
                catch (Exception ex)
                {
                    var pageEx = _pages.CreatePage(_pages.Items[5], user, ex.Message);

                    if (pageEx == null)
                    {
                        return HttpStatusCode.NotFound;
                    }

                    return View["webinterface", pageEx];
                }

                try
                {
                    Process proc = new Process();
                    ProcessStartInfo procStartInfo = new ProcessStartInfo();
                    procStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    procStartInfo.FileName = "sudo";
                    procStartInfo.Arguments = " /sbin/shutdown -r now";
                    proc.StartInfo = procStartInfo;
                    proc.Start();
                    
                    var page = _pages.CreatePage("resetfactoryactive", user);

                    if (page == null)
                    {
                        return HttpStatusCode.NotFound;
                    }

                    return View["webinterface", page];
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                    return HttpStatusCode.InternalServerError;
                }
            });

            // Checks the upload and saves it to the update folder. It then finds the update
            // daemon's PID in the update log, writes "1" to update.txt and sends the daemon
            // SIGHUP. Every rejection is written to that log and shown on the page at Items[3].
            Post("/update", x =>
            {
                var user = this.Context.CurrentUser.Identity.Name;

                // prepare update log file for writing
                var updateLogFilename = string.Format("{0}{1}", _logPath, "update.spice3.log");
                // The log is read in full before it is opened for appending; the PID lookup below
                // uses this snapshot, and a missing log (null) is treated as the daemon not
                // running.
                var joblog = File.Exists(updateLogFilename) ? File.ReadAllLines(updateLogFilename) : null;

                // write logs
                StreamWriter streamw = null;
                try
                {
                    // Opened with FileShare.ReadWrite so other writers of the same log are not
                    // locked out. If opening fails, streamw stays null and each later log write is
                    // skipped.
                    streamw=new StreamWriter(File.Open(updateLogFilename, FileMode.Append, FileAccess.Write, FileShare.ReadWrite));
                }
                catch (Exception){
                    streamw=null;
                }

                try
                {
                    // check uploaded file
                    HttpFile uploadedFile = null;
                    string fileName = "";
                    string updateFileName = ""; 
                    // The default message stays when no file was posted, so a non-empty message
                    // always means rejection; only the final else clears it.
                    string pageMessage = "Please choose an Update Package.";
                    if (Request.Files.Count() > 0)
                    {
                        uploadedFile = Request.Files.FirstOrDefault();
                        if(uploadedFile!=null && !string.IsNullOrEmpty(uploadedFile.Name))
                        {
                            fileName = Path.GetFileName(uploadedFile.Name.Replace('\\', '/'));
                            updateFileName = fileName == null ? "" : string.Format("{0}{1}", _updatePath, fileName);
                            Console.WriteLine("Update package name '{0}'", fileName);
                            // The checks run in order and the first failure sets the message:
                            // extension, then prefix, then the version pattern, then the version
                            // limits, and only then whether the daemon's log exists.
                            if(!fileName.EndsWith(".tar.bz2") && !fileName.EndsWith(".tar.xz"))
                            {
                                pageMessage = "Update image must be of type '*.tar.bz2' or '*.tar.xz'.<br />Please choose a different image file.";
                            }
                            else if(!fileName.StartsWith("update") && !fileName.StartsWith("components"))
                            {   
                                pageMessage = "Update image filename must start with 'update' or 'components'.<br />Please choose a different image file.";
                            }
                            else if(!HasValidVerRevNumberField(fileName))
                            {
                                pageMessage = "Update image filename must contain valid version and revision numbers.<br />Please choose a different image file.";
                            }
                            else if (!IsValidImage(fileName))
                            {
                                pageMessage = "Invalid image version or revision.<br />Please choose a different image file.";
                            }
                            else if (joblog == null)
                            {
                                pageMessage = "Update daemon is not active!<br />Please try to reboot the card.";
                            }
                            else
                            {
                                pageMessage = "";
                            }
                        }
                    }
                    if(pageMessage.Length>0)
                    {
                        if(streamw!=null)
                        {
                            streamw.WriteLine("{0} Webinterface: {1}", DateTime.Now.ToString("o"), pageMessage);
                        }
                        var pageNegative = _pages.CreatePage(_pages.Items[3], user, pageMessage);

                        if (pageNegative == null)
                        {
                            return HttpStatusCode.NotFound;
                        }

                        return View["webinterface", pageNegative];
                    }

                    // save uploaded image
                    Console.WriteLine("Start writing file '{0}'", updateFileName);
                    // FileMode.Create overwrites an existing file of the same name in the update
                    // folder.
                    using(var fileStream = new FileStream(updateFileName, FileMode.Create))
                    {
                        uploadedFile.Value.CopyTo(fileStream);
                    }
                    Console.WriteLine("Finished writing file '{0}'", updateFileName);

                    // send signal to update daemon
                    for (int i = joblog.Length-1; i >=0; --i)
                    {
                        // update daemon pid line of log file
                        if (joblog[i].Contains("PID of Update Daemon"))
                        {                        
                            try
                            {
                                // The PID is the text after the last '='; a line with non-numeric
                                // text there throws, which is logged and ends the search with a
                                // 404.
                                var pid = Convert.ToInt32(joblog[i].Split('=').LastOrDefault().Trim());

                                try
                                {
                                    // FileMode.Truncate requires update.txt to exist already; a
                                    // failure here is only logged, and the signal below is still
                                    // sent.
                                    using (var writer = new StreamWriter(File.Open(Driver.Utils.HardwarePath("/opt/OBNELIN/SPICE3/lib/Content/update.txt"), FileMode.Truncate, FileAccess.Write)))
                                    {
                                        writer.Write("1");
                                    }
                                }
                                catch (Exception e)
                                {
                                    if (streamw != null)
                                    {
                                        streamw.WriteLine("{0} Webinterface: Error writing to file: {1}", DateTime.Now.ToString("o"), e);
                                    }
                                }

                                using (Process process = new Process())
                                {
                                    ProcessStartInfo procStartInfo = new ProcessStartInfo();
                                    procStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                                    procStartInfo.FileName = "sudo";
                                    // signal SIGHUP
                                    procStartInfo.Arguments = string.Format(" /bin/kill -1 {0}", pid);

                                    process.StartInfo = procStartInfo;
                                    process.Start();

                                    // read output with timeout
                                    Thread thr = new Thread(()=>{
                                        try{
                                            process.StandardOutput.ReadToEnd();
                                        }
                                        catch{}
                                    });
                                    thr.Start();
                                    if (thr.Join(5000))
                                    {
                                        if (streamw != null)
                                        {
                                            streamw.WriteLine("{0} Webinterface: {1}", DateTime.Now.ToString("o"), string.Format("Upload finished. Performing update."));
                                        }
                                    }
                                    else
                                    {
                                        if (streamw != null)
                                        {
                                            streamw.WriteLine("{0} Webinterface: {1}", DateTime.Now.ToString("o"), string.Format("Unable to send a signal to the update daemon!"));
                                        }
                                    }
                                }
                                
                                // The "updateactive" page is returned whether or not the signal
                                // step finished in time.
                                var page = _pages.CreatePage("updateactive", user);
                                if (page == null)
                                {
                                    return HttpStatusCode.NotFound;
                                }
                                return View["webinterface", page];
                           }
                            catch (Exception)
                            {
                                if(streamw!=null)
                                {
                                    streamw.WriteLine("{0} Webinterface: {1}", DateTime.Now.ToString("o"), "Unable to get PID of update process");
                                }
                                break;
                            }
                        }
                    }
                }
                finally
                {
                    // The finally runs after any return inside the try, so the update log writer
                    // is disposed on every path.
                    if(streamw!=null)
                    {
                        streamw.Dispose();
                    }
                }

                return HttpStatusCode.NotFound;
            });

        }
        
        /// <summary>
        /// Returns true when the version pattern matches anywhere in the name. Groups.Count
        /// includes group 0 plus the three captures, so it is 4 for this pattern and the count test
        /// never fails after a match.
        /// </summary>
        public bool HasValidVerRevNumberField(string updateFileName)
        {
            try
            {
                Match match = _imageVerRevRegex.Match(updateFileName);
                if (match.Success && match.Groups.Count>=3)
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("{0}", ex);
            }
            return false;
        }

        /// <summary>
        /// Accepts any major version above 1 or any minor above 37. Below that, minor versions
        /// under 34 are rejected and versions 34 to 37 need a minimum third number (34: at least 5,
        /// 35: at least 4, 36 and 37: at least 2). "1.35.3" fails, "1.35.4" passes, and "2.0.0"
        /// passes at the first test.
        /// </summary>
        public bool IsValidImage(string updateFileName)
        {
            try
            {
                Match match = _imageVerRevRegex.Match(updateFileName);
                if(!match.Success || match.Groups.Count<3)
                {
                    return false;
                }
                // The captures are digit-only, so Parse fails only on overflow; a very long digit
                // run throws and is answered with false by the catch.
                int verMajor = int.Parse(match.Groups[1].Value);
                int verMinor = int.Parse(match.Groups[2].Value);
                int revBuild = int.Parse(match.Groups[3].Value);
                if(verMajor>1 || verMinor>37)
                {
                    return true;
                }
                if(verMinor<34)
                {
                    return false;
                }
                if(verMinor==34 && revBuild<5)
                {
                    return false;
                }
                if(verMinor==35 && revBuild<4)
                {
                    return false;
                }
                // Major 0 or 1 with minor 36 or 37 reaches this test, as do the passing 34 and 35
                // cases, which fall through to true.
                if(verMinor==36 || verMinor==37)
                {
                    if(revBuild<2)
                        return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("{0}", ex);
                return false;
            }
        }

    }
}
