/*
 * Collects device and system status for the web interface as rows of strings, each row a list
 * whose first cell is usually a label. The public Generate methods each build one table by reading
 * kernel pseudo-files, firmware files and logs, or by running external programs through
 * getCommandOutput. Most read failures are caught and turned into a text cell, so a page can still
 * render when a source is missing. The only shared state is the readonly table of labels, paths
 * and unit names, so the methods can be called in any order and repeatedly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace OBNELIN.SPICE3.Webinterface.Page
{
    class StatusPage
    {
        /// <summary>
        /// Each tuple pairs the label shown in the first cell with the file or directory read for
        /// it. Device-specific paths go through Driver.Utils.HardwarePath, while the /proc entries
        /// are used as written.
        /// </summary>
        readonly Tuple<string, string> _sysVersion = new Tuple<string, string>("SP-ICE 3 firmware version", Driver.Utils.HardwarePath("/spice3-image-version"));
        readonly Tuple<string, string> _osVersion = new Tuple<string, string>("OS Version", "/proc/version");
        readonly Tuple<string, string> _fpgaVersion = new Tuple<string, string>("FPGA image version", Driver.Utils.HardwarePath("/sys/class/engine/engine/fpga_version"));
        readonly Tuple<string, string> _fpgaDriverVersion = new Tuple<string, string>("FPGA driver version", Driver.Utils.HardwarePath("/sys/class/engine/engine/drv_version"));
        /// <summary>
        /// Unlike the others, this holds a label, a program name and its argument string, which
        /// getBootloaderVersion passes to getCommandOutput.
        /// </summary>
        readonly Tuple<string, string, string> _sysBootVersion = new Tuple<string, string, string>("Bootloader", $"strings", " -d -n 30 " + Driver.Utils.HardwarePath("/media/fat/u-boot.img"));
        readonly Tuple<string, string> _sysMem = new Tuple<string, string>("Memory", "/proc/meminfo");
        readonly Tuple<string, string> _sysLoad = new Tuple<string, string>("Load", "/proc/loadavg");
        readonly Tuple<string, string> _sysUptime = new Tuple<string, string>("Uptime", "/proc/uptime");
        readonly Tuple<string, string> _sysNet = new Tuple<string, string>("Ethernet address", Driver.Utils.HardwarePath("/sys/class/net/"));

        /// <summary>
        /// Prefixes of the /proc/meminfo lines that parseMemoryInfo turns into rows. Lines not
        /// starting with one of these are ignored.
        /// </summary>
        readonly string[] _memElements = { "MemTotal", "MemFree", "SwapTotal", "SwapFree" };
        /// <summary>
        /// Unit ladder shared by formatSpace, which starts at bytes, and parseMemoryInfo, which
        /// starts at kB.
        /// </summary>
        readonly string[] _units = { "B", "kB", "MB", "GB", "TB" };

        /// <summary>
        /// Returns three rows, each holding a label and the whole file text: firmware version, FPGA
        /// driver version, FPGA image version.
        /// </summary>
        public List<List<string>> GenerateSpiceInfoList()
        {
            return
            new List<List<string>>() {
               readWholeStatusFromFile(_sysVersion.Item1, _sysVersion.Item2),
               readWholeStatusFromFile(_fpgaDriverVersion.Item1, _fpgaDriverVersion.Item2),
               readWholeStatusFromFile(_fpgaVersion.Item1, _fpgaVersion.Item2)
            };
        }

        /// <summary>
        /// Row order is OS version, bootloader, uptime, zero to four memory rows, then load
        /// average.
        /// </summary>
        public List<List<string>> GenerateStatusList()
        {
            List<List<string>> statusList = new List<List<string>>();

            statusList.Add(readWholeStatusFromFile(_osVersion.Item1, _osVersion.Item2));

            statusList.Add(getBootloaderVersion(_sysBootVersion.Item1, _sysBootVersion.Item2, _sysBootVersion.Item3));

            List<string> temp = parseUptime();
            statusList.Add(temp);

            // Appends its rows directly into statusList rather than returning them, so the memory
            // rows land between uptime and load.
            parseMemoryInfo(statusList);
            statusList.Add(readWholeStatusFromFile(_sysLoad.Item1, _sysLoad.Item2));

            return statusList;
        }

        /// <summary>
        /// Builds one table with three columns: interface name, field name, value. The first row of
        /// each interface carries its hardware address, and each following row repeats an empty
        /// name cell with one ifconfig field.
        /// </summary>
        public List<List<string>> GenerateEthernetInfo()
        {
            List<List<string>> eth_status = new List<List<string>>();
            List<List<string>> eth_status_dyn = new List<List<string>>();
            List<string> eth_dirs = new List<string>();

            // Every subdirectory of the net class path is taken as one interface.
            // eth_status_dyn[i] starts as ["HW addr", contents of its address file], and
            // eth_dirs[i] holds the directory name at the same index.
            foreach (string s in Directory.GetDirectories(_sysNet.Item2))
            {
                eth_status_dyn.Add(
                    new List<string>() {
                        "HW addr",
                        readWholeStatusFromFile(s + Path.DirectorySeparatorChar + "address")
                    }
                );
                eth_dirs.Add(Path.GetFileName(s));
            }
            try
            {
                string[] ifconfig = getCommandOutput("/bin/ifconfig", null).Split(new string[] { Environment.NewLine }, StringSplitOptions.None);
                int cur_interface = 0;
                foreach (string line in ifconfig)
                {
                    // A line starting with an interface name marks the start of that interface's
                    // block in the ifconfig output. Later indented "inet"/"inet6" lines are
                    // attributed to it until another name line appears.
                    for (int i = 0; i < eth_dirs.Count; i++)
                    {
                        if (line.StartsWith(eth_dirs[i]))
                        {
                            cur_interface = i;
                        }
                    }
                    string trimmedLine = line.TrimStart();
                    if (trimmedLine.StartsWith("inet"))
                    {
                        eth_status_dyn[cur_interface].Add(trimmedLine.Substring(0, trimmedLine.IndexOf(' ')).TrimStart());
                        trimmedLine = trimmedLine.Substring(trimmedLine.IndexOf(' ') + 1).TrimStart();
                        eth_status_dyn[cur_interface].Add(trimmedLine.Substring(0, trimmedLine.IndexOf(' ')));
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure here adds an error row, which appears ahead of the interface rows
                // built below.
                eth_status.Add(new List<string>() { $"Could not read ethernet info: {ex}" });
            }

            for (int i = 0; i < eth_dirs.Count; i++)
            {
                List<string> row = new List<string>() { eth_dirs[i], eth_status_dyn[i][0], eth_status_dyn[i][1] };
                eth_status.Add(row);
                for (int j = 3; j < eth_status_dyn[i].Count; j+= 2)
                {
                    row = new List<string>() { "", eth_status_dyn[i][j-1], eth_status_dyn[i][j] };
                    eth_status.Add(row);
                }
            }

            return eth_status;
        }

        /// <summary>
        /// Runs the given program, normally strings over the bootloader image, and returns [name,
        /// first matching line]. If nothing matches or the run throws, the second cell is a fixed
        /// message instead.
        /// </summary>
        public List<string> getBootloaderVersion(string name, string command, string args)
        {
            List<string> bootstatus = new List<string> { name };
            try
            {
                var output = getCommandOutput(command, args);
                foreach (var line in output.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // A line qualifies only if it begins with "U-Boot" and also contains a
                    // hh:mm:ss-shaped time such as 12:34:56.
                    if(line.StartsWith("U-Boot") && new Regex(@"([0-9]{2}\:){2}[0-9]{2}").IsMatch(line))
                    {
                        bootstatus.Add(line.Trim());
                        return bootstatus;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
            bootstatus.Add("Could not parse bootloader info.");
            return bootstatus;
        }

        /// <summary>
        /// Each row holds mount name, filesystem, device, space free to the current user, total
        /// free space, and size. Drives that are not ready get only the name cell.
        /// </summary>
        public List<List<string>> GenerateDriveSpace()
        {
            List<List<string>> driveSpaceList = new List<List<string>>();
            try
            {
                string[] mounts = File.ReadAllLines("/proc/mounts");
                string[] cmdline = File.ReadAllLines("/proc/cmdline");
                Dictionary<string, string> dev_info = new Dictionary<string, string>();
                foreach (string drive_info in mounts)
                {
                    var mount_and_dev = drive_info.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (mount_and_dev != null && mount_and_dev.Length > 2)
                    {
                        // Fields of a /proc/mounts line are device then mount point, so the
                        // dictionary maps mount point to device. A later duplicate mount point
                        // overwrites the earlier one.
                        dev_info[mount_and_dev[1].Trim()] = mount_and_dev[0].Trim();
                    }
                }
                bool found = false;
                foreach (var cmd_line in cmdline)
                {
                    string[] cmd_line_elements = cmd_line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string cmd_elem in cmd_line_elements)
                    {
                        if (cmd_elem.Trim().StartsWith("root="))
                        {
                            // The root= value from the kernel command line replaces whatever
                            // /proc/mounts listed for "/". Only the first root= found is used.
                            dev_info["/"] = cmd_elem.Substring(cmd_elem.IndexOf('=') + 1).Trim();
                            found = true;
                            break;
                        }
                    }
                    if (found)
                    {
                        break;
                    }
                }

                foreach (DriveInfo drive in DriveInfo.GetDrives())
                {
                    List<string> driveSpace = new List<string>();
                    driveSpace.Add(drive.Name);

                    if (drive.IsReady)
                    {
                        driveSpace.Add(drive.DriveFormat);
                        // drive.Name is looked up as a mount point, so a drive with no entry shows
                        // an empty device cell.
                        driveSpace.Add(dev_info.ContainsKey(drive.Name) ? dev_info[drive.Name] : "");
                        driveSpace.Add(formatSpace(drive.AvailableFreeSpace));
                        driveSpace.Add(formatSpace(drive.TotalFreeSpace));
                        driveSpace.Add(formatSpace(drive.TotalSize));
                    }
                    driveSpaceList.Add(driveSpace);
                }
            }
            catch (Exception ex)
            {
                // Rows for drives already processed stay in the list, and this error row follows
                // them.
                List<string> empty = new List<string>();
                empty.Clear();
                empty.Add("Error");
                empty.Add("Could not parse drive information" + ex.Message);
                driveSpaceList.Add(empty);
            }

            return driveSpaceList;
        }

        public List<List<string>> GenerateBootInfo()
        {
            List<List<string>> bootInfo = new List<List<string>>();
            try
            {
                // The log is reversed, so the loop below sees the newest lines first.
                string[] logLines = File.ReadAllLines(Driver.Utils.HardwarePath("/home/spice3/log/update.spice3.log")).Reverse().ToArray();
                List<string> bootLines = new List<string>();
                foreach (string line in logLines)
                {
                    // Keeps only the most recent "Booted from" line, matched case-insensitively.
                    if (line.Trim().Contains("Booted from", StringComparison.InvariantCultureIgnoreCase))
                    {
                        bootLines.Add(line.Trim());
                        break;
                    }
                }
                if (bootLines.Count == 0)
                {
                    // With no such line, the newest log line is shown instead. An empty log makes
                    // this index throw, which ends up as the error row.
                    bootLines.Add(logLines[0].Trim());
                }
                bootInfo.Add(bootLines);
            }
            catch (Exception ex)
            {
                List<string> empty = new List<string>();
                empty.Clear();
                empty.Add("Could not get boot information" + ex.Message);
                bootInfo.Add(empty);
            }

            return bootInfo;
        }

        public List<string> GenerateAllLogsInfo()
        {
            try
            {
                // Returns an HTML fragment, a form whose button sends a GET to
                // /secure/logdownload, rather than log contents.
                return new List<string> { @"<form action=""/secure/logdownload"" method=""GET""><button type=""submit"">Download...</button></form>" };
            }
            catch (Exception ex)
            {
                return new List<string> { "Could not get all logs information", ex.Message };
            }
        }

        public string GenerateErrorLogInfo()
        {
            try
            {
                // Reverse, Take(100), Reverse keeps the last 100 lines in their original order.
                // Shorter logs are returned whole.
                string[] logLines = File.ReadAllLines(Driver.Utils.HardwarePath("/home/spice3/log/spice3rtb.error.log")).Reverse().Take(100).Reverse().ToArray();
                return string.Join("\n", logLines);
            }
            catch (Exception ex)
            {
                return "Could not get error log information:\\n" + ex.Message;
            }
        }
        private string getAssemblyVersion(string file)
        {
            try
            {
                return AssemblyName.GetAssemblyName(file).Version.ToString();
            }
            catch (System.Exception)
            {
                return "Could not read version";
            }
        }

        /// <summary>
        /// Divides by 1024 while the value exceeds 1024, moving one unit up each time. For
        /// 5,000,000: 4882.81 (kB), then 4.77, giving "4.77 MB".
        /// </summary>
        private string formatSpace(double value)
        {
            int i = 0;
            for (i = 0; i < _units.Length && value > 1024; value /= 1024, i++) ;

            return String.Format("{0:N2} {1}", value, _units[i]);
        }
        /// <summary>
        /// /proc/uptime starts with seconds since boot. For "3725.50 1234.00" the first token gives
        /// "0d 1h 02m 05s 500ms".
        /// </summary>
        private List<string> parseUptime()
        {
            List<string> uptime = readWholeStatusFromFile(_sysUptime.Item1, _sysUptime.Item2);
            try
            {
                TimeSpan ts = TimeSpan.FromSeconds(Convert.ToDouble(uptime[uptime.Count - 1].Trim().Split(' ')[0]));
                uptime[uptime.Count - 1] = $"{ts.Days}d {ts.Hours}h {ts.Minutes:D2}m {ts.Seconds:D2}s {ts.Milliseconds:D3}ms";
            }
            catch (Exception)
            {
                // This also replaces the "Could not read file." text that the read leaves when the
                // file is missing, since that text is not a number.
                uptime[uptime.Count - 1] = "Could not calculate uptime";
            }
            return uptime;
        }

        private void parseMemoryInfo(List<List<string>> statusList)
        {
            List<string> meminfo = readWholeStatusFromFile(_sysMem.Item1, _sysMem.Item2);
            try
            {
                // meminfo holds [label, whole file], so the last element is the full text, split
                // here into lines.
                string[] memLines = meminfo[meminfo.Count - 1].Split(new string[] { Environment.NewLine }, StringSplitOptions.None);
                for (int i = 0; i < memLines.Length; i++)
                {
                    string line = memLines[i];
                    for (int j = 0; j < _memElements.Length; j++)
                    {
                        if (line.StartsWith(_memElements[j]))
                        {
                            List<string> parsedMem = new List<string>();
                            parsedMem.Add(_memElements[j]);
                            // Splitting with null separators splits on whitespace. For "MemTotal:
                            // 2048000 kB" token [1] is 2048000.
                            double val = Convert.ToDouble(line.Split(null as char[], StringSplitOptions.RemoveEmptyEntries)[1]);
                            int k = 0;
                            // k starts at 1 because meminfo values are already in kB. 2048000 kB
                            // gives 2000, then 1.95, so the row reads "1.95 GB".
                            for (k = 1; k < _units.Length && val > 1024; val /= 1024, k++) ;
                            parsedMem.Add(String.Format("{0:N2} {1}", val, _units[k]));
                            statusList.Add(parsedMem);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // The whole memory section is replaced by one error row. Rows already added before
                // the failure stay in statusList.
                meminfo.Clear();
                meminfo.Add("Error");
                meminfo.Add("Could not parse memory information");
                statusList.Add(meminfo);
            }
        }

        /// <summary>
        /// Starts the program without a shell, with both output streams redirected, and returns all
        /// of standard output with each line ended by a newline. Standard output is read to its end
        /// before standard error is looked at.
        /// </summary>
        private string getCommandOutput(string command, string args = null)
        {
            Process proc = new Process();
            proc.StartInfo.UseShellExecute = false;
            proc.StartInfo.RedirectStandardOutput = true;
            proc.StartInfo.RedirectStandardError = true;
            proc.StartInfo.FileName = command;
            if (args != null)
            {
                proc.StartInfo.Arguments = args;
            }
            proc.Start();
            StringBuilder q = new StringBuilder();
            string outLine;
            while ((outLine = proc.StandardOutput.ReadLine()) != null)
            {
                q.AppendLine(outLine);
            }

            if (!proc.StandardError.EndOfStream)
            {
                StringBuilder error = new StringBuilder();
                while (proc.StandardError.Peek() > -1)
                {
                    error.AppendLine(proc.StandardError.ReadLine());
                    if (proc.StandardError.EndOfStream)
                    {
                        break;
                    }
                }
                if (error != null && string.IsNullOrEmpty(error.ToString().Trim()))
                {
                    throw new System.IO.IOException(error.ToString());
                }
            }
            return q.ToString();
        }

        private List<string> readStatusFromFile(string name, string filePath)
        {
            List<string> verionInfo = new List<string>();
            verionInfo.Add(name);
            try
            {
                StreamReader reader = new StreamReader(filePath);
                verionInfo.Add(reader.ReadLine());
                reader.Close();
            }
            catch (System.Exception)
            {
                verionInfo.Add("Could not read file.");
            }
            return verionInfo;
        }
        /// <summary>
        /// Never throws; it returns [name, whole file text] or [name, "Could not read file."].
        /// </summary>
        private List<string> readWholeStatusFromFile(string name, string filePath)
        {
            List<string> verionInfo = new List<string>();
            verionInfo.Add(name);
            try
            {
                verionInfo.Add(File.ReadAllText(filePath));
            }
            catch (System.Exception)
            {
                verionInfo.Add("Could not read file.");
            }
            return verionInfo;
        }
        /// <summary>
        /// Single-value form used for interface address files; it returns the text or the same
        /// fallback message.
        /// </summary>
        private string readWholeStatusFromFile(string filePath)
        {
            try
            {
                return File.ReadAllText(filePath);
            }
            catch (System.Exception)
            {
                return "Could not read file.";
            }
        }
    }
}
