/*
 * Gathers diagnostic material for a support request: configuration files, the main and
 * scan-controller logs with up to ten archived logs each, a generated version and licence text,
 * the current job and every file that job links to. Both entry points go through
 * GetSupportDataZipFile, which writes temporary files, builds the file list, zips it into the temp
 * folder and then deletes the temp sources. CreateSupportDataFile puts the job inside the archive
 * and copies the result to a path the user picks. CreateSupportEmail keeps the job as a separate
 * attachment, caps the archive size and opens a draft .eml file. CreateJobFile must run before the
 * zip is built, because it appends the job's linked files to the shared list that the zip step
 * reads.
 */
using Microsoft.WindowsAPICodePack.Dialogs;
using OBNELIN.Marker.Common.GUI;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.Device.ScanController;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.JobElement;
using OBNELIN.Shared;
using SharpCompress.Common;
using SharpCompress.Writers;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Mail;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;

namespace OBNELIN.Marker.GUI.Main
{
    /// <summary>
    /// Keeps the API and job given at construction and keeps no other state between calls, but each
    /// call reuses fixed file names in the temp folder, so it overwrites the previous call's
    /// output.
    /// </summary>
    internal class SupportDataCreator
    {
        /// <summary>
        /// Supplies configuration, licensing, devices and job serialization for every step.
        /// </summary>
        private readonly MarkerAPI _markerAPI;
        /// <summary>
        /// The job to export; it is only saved to a stream here, and path rewrites are made on the
        /// job loaded back from that stream.
        /// </summary>
        private readonly JobDefinition _job;
        /// <summary>
        /// Fixed temp-folder name of the archive; an existing file with this name is deleted before
        /// a new archive is written.
        /// </summary>
        public const string ObrotorLogCnfgZipFileName = "OBROTOR_LogsAndConfigs.zip";
        /// <summary>
        /// Fixed temp-folder name of the exported job, replaced on each export.
        /// </summary>
        public const string ObrotorActiveJobFileName = "OBROTOR_ActiveJob.rg";
        /// <summary>
        /// Used as dialog title prefix, default file name and error caption.
        /// </summary>
        private const string _supportDataTitle = "OBROTOR-Support";

        public SupportDataCreator(MarkerAPI markerAPI, JobDefinition job)
        {
            _markerAPI = markerAPI;
            _job = job;
        }

        /// <summary>
        /// Builds the archive without the job, exports the job separately, writes both as
        /// attachments into a draft .eml in the temp folder and opens that file with its associated
        /// program. Exceptions are not caught here; they reach the caller after the cursor is
        /// reset. Example: the extra path C:\a\b.log becomes the record (b.log, C:\a\b.log), so
        /// that file lands at the archive root.
        /// </summary>
        internal void CreateSupportEmail(List<string> additionalPathFileNamesToZip = null)
        {
            // Shows a busy cursor for the whole operation; the finally block restores it even when
            // a step throws.
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                GC.Collect();

                var filesToZip = additionalPathFileNamesToZip?.Select(x => new ZipRecord(Path.GetFileName(x), x)).ToList()
                    ?? new List<ZipRecord>();

                // Must run before GetSupportDataZipFile: it appends the job's linked files to
                // filesToZip so they end up in the archive, while the job file itself stays
                // outside it and is attached on its own.
                string activeJobPathFileName = CreateJobFile(filesToZip);
                // Called with addJob false, so the archive is trimmed to 20 MB and the temp job
                // file is not in its list, which keeps the zip cleanup from deleting it before it
                // is attached.
                string supportDataZipFile = GetSupportDataZipFile(filesToZip);

                // create mail file
                using (var mail = new MailMessage { })
                {
                    string path = Path.GetTempPath();
                    string supportMailPathFileName = Path.Combine(path, "OBROTOR_Support.eml");

                    // The body is HTML, so line breaks are written as br tags; it serves as a
                    // template the user edits before sending.
                    string mailText = "";
                    mailText += "Dear Support Team<br><br>";
                    mailText += "We encounter the following issue:<br><br>";
                    mailText += "[Describe your problem here]<br><br>";
                    mailText += "[Your current job has been added as attachment. Remove it if you do not want to send it.]<br>";
                    mailText += "[Attach further job files if you think it is needed to clarify the problem.]<br>";

                    // With no configured support address the draft gets no recipient and the body
                    // gets a hint line instead.
                    if (string.IsNullOrEmpty(_markerAPI.ConfigurationManager.SupportEmailAddress))
                    {
                        mailText += "[To add a default e-mail address have a look into section 3.11 of the OBROTOR SDK Manual]<br>";
                    }
                    else
                    {
                        mail.To.Add(_markerAPI.ConfigurationManager.SupportEmailAddress);
                    }
                    mailText += "<br><br>";
                    mailText += "Kind regards";

                    mail.IsBodyHtml = true;
                    // Gives the serialized message a From header, which ReplaceSenderByRecipient
                    // later turns into a To line.
                    mail.From = new MailAddress("someone@yourdomain.com");
                    mail.Subject = "Your subject here";
                    mail.Body = mailText;
                    mail.Attachments.Add(new Attachment(supportDataZipFile));
                    mail.Attachments.Add(new Attachment(activeJobPathFileName));

                    // Writes the message and its attachments in MIME form, preceded by an X-Unsent
                    // header.
                    SaveEmlFile(mail, supportMailPathFileName);

                    // Must follow SaveEmlFile because it edits the written file in place.
                    ReplaceSenderByRecipient(supportMailPathFileName);

                    // UseShellExecute hands the .eml to whatever program is associated with that
                    // extension; the process is started and not awaited.
                    Process sendMail = new Process
                    {
                        StartInfo = new ProcessStartInfo
                        {
                            UseShellExecute = true,
                            FileName = supportMailPathFileName
                        }
                    };
                    sendMail.Start();
                }
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Lets the user pick a target .zip, builds the archive with the job inside and without the
        /// 20 MB cap, copies it there and opens Explorer with the file selected. A cancelled dialog
        /// writes nothing; any failure after that is shown as a message box with the full exception
        /// text instead of propagating.
        /// </summary>
        internal void CreateSupportDataFile(List<string> additionalPathFileNamesToZip = null)
        {
            var dialog = new ObrotorSaveFileDialog
            {
                Dialog = {Title = $"{_supportDataTitle} data",
                    DefaultFileName = _supportDataTitle,
                    DefaultExtension = ".zip"
                },
                Filter = "zip|*.zip"
            };

            if (dialog.ShowDialog())
            {
                try
                {
                    var filesToZip = additionalPathFileNamesToZip?.Select(x => new ZipRecord(Path.GetFileName(x), x)).ToList()
                        ?? new List<ZipRecord>();

                    string zipPathFileName = dialog.FileName;
                    var tempZipFile = GetSupportDataZipFile(filesToZip, true);
                    // Overwrites an existing file at the chosen path; the temp archive is then
                    // removed so only the copy remains.
                    File.Copy(tempZipFile, zipPathFileName, true);
                    File.Delete(tempZipFile);

                    // Explorer's /select switch opens the containing folder with the file
                    // highlighted; the path is quoted so spaces survive.
                    string argument = "/select,\"" + zipPathFileName + "\"";
                    Process.Start("explorer.exe", argument);

                }
                catch (Exception e)
                {
                    MessageBox.Show(e.ToString(), $"Error: {_supportDataTitle} data");
                }
            }
        }

        /// <summary>
        /// Adds the version text file and, when addJob is true, the exported job plus its linked
        /// files to the given list, then zips everything. The list passed in is modified, so the
        /// caller sees the added records. The size cap is applied only when the job is not
        /// included.
        /// </summary>
        private string GetSupportDataZipFile(List<ZipRecord> additionalPathFileNamesToZip = null, bool addJob = false)
        {
            additionalPathFileNamesToZip ??= new List<ZipRecord>();

            // creating system infos txt
            string systemVersionTextFile = CreateVersionInfoFile();
            // A null FileName is later replaced by the bare file name, so the text file sits at
            // the archive root.
            additionalPathFileNamesToZip.Add(new ZipRecord(null, systemVersionTextFile));

            if (addJob)
            {
                // exporting job .rg file
                string activeJobFile = CreateJobFile(additionalPathFileNamesToZip);
                // CreateJobFile has already appended the linked files; the job file itself is
                // added after them.
                additionalPathFileNamesToZip.Add(new ZipRecord(null, activeJobFile));
            }

            // zip files
            var zipPathFileName = CreateLogAndConfigsZipFile(additionalPathFileNamesToZip, !addJob);

            return zipPathFileName;
        }

        /// <summary>
        /// Writes version, build date, licence level and per-serial-number maintenance periods into
        /// a temp text file and returns its path. Example: one item with serial S1, feature
        /// MarkerGui and no maintenance dates gives the Version, Build date and Licence lines, a
        /// blank line, Serial number: S1, then MarkerGui: none.
        /// </summary>
        private string CreateVersionInfoFile()
        {
            string versionInfoFileName = "OBROTOR_version.txt";
            var path = Path.GetTempPath();
            string systemVersionTextPathFileName = Path.Combine(path, versionInfoFileName);

            // Version data is read from the assembly that defines MarkerAPI.
            var asm = Assembly.GetAssembly(typeof(MarkerAPI));
            var attribute = asm.GetCustomAttribute(typeof(AssemblyProductAttribute)) as AssemblyProductAttribute;
            var assemblyVersion = asm.GetName().Version.ToString();
            DateTime assemblyBuildDateTime = About.GetBuildDateTime(asm);
            string assemblyBuildDate = assemblyBuildDateTime.ToShortDateString();

            var productItems = _markerAPI.LicenseManager.GetProductItems(LicenceProduct.Base);

            // Precedence is GUI, then SDK, then Demo: items holding both features report GUI, and
            // items holding neither, including none at all, report Demo.
            string licence;
            if (productItems.Any(x => x.Feature == LicenseFeature.MarkerGui))
                licence = "OBROTOR GUI";
            else if (productItems.Any(x => x.Feature == LicenseFeature.MarkerSdk))
                licence = "OBROTOR SDK";
            else
                licence = "Demo";

            // Items whose Text is None are left out of the serial listing, though they still count
            // for the licence decision above.
            var serialNumberWithFeatureAndMaintananceTuples = productItems.Where(x => x.Text != "None").Select(item =>
            {
                var serialNumber = item.SerialNumber;
                var featureText = item.Feature.ToString();
                DateTime start = item.MaintenanceStart;
                DateTime end = item.MaintenanceEnd;
                string maintanance = "none";
                // A default DateTime at either end means no maintenance period, so the text stays
                // none; dates use the current culture's short date pattern.
                if (start != new DateTime() && end != new DateTime())
                {
                    maintanance = $"{item.MaintenanceStart:d} - {item.MaintenanceEnd:d}";
                }
                return (serialNumber, featureText, maintanance);
            }).ToList();

            var systemVersionText = "";
            systemVersionText += $"Version: {assemblyVersion}\r\n";
            systemVersionText += $"Build date: {assemblyBuildDate}\r\n";
            systemVersionText += $"Licence: {licence}\r\n";
            // Groups features under each distinct serial number in order of first appearance; a
            // serial with three items yields one header and three feature lines.
            foreach (var serialNumber in serialNumberWithFeatureAndMaintananceTuples.Select(x => x.serialNumber).Distinct())
            {
                systemVersionText += $"\r\nSerial number: {serialNumber}\r\n";
                foreach (var serialNumberWithFeatureAndMaintananceTuple in serialNumberWithFeatureAndMaintananceTuples.Where(x => x.serialNumber == serialNumber))
                    systemVersionText += $"{serialNumberWithFeatureAndMaintananceTuple.featureText}: {serialNumberWithFeatureAndMaintananceTuple.maintanance}\r\n";
            }

            // Overwrites any earlier file of the same name in the temp folder.
            File.WriteAllText(systemVersionTextPathFileName, systemVersionText);

            return systemVersionTextPathFileName;
        }

        /// <summary>
        /// Zips the collected files into the fixed temp archive, deletes the listed sources that
        /// live under the temp folder, and optionally trims archived logs so the archive stays
        /// within 20 MB.
        /// </summary>
        private string CreateLogAndConfigsZipFile(List<ZipRecord> additionalPathFileNamesToZip, bool reduceZipSize = true)
        {
            var filePathsToZip = CreateListOfFilesToZip(additionalPathFileNamesToZip);

            // zip
            string path = Path.GetTempPath();
            string zipPathFileName = Path.Combine(path, ObrotorLogCnfgZipFileName);
            // File.OpenWrite does not truncate an existing file, so a leftover archive is deleted
            // first to keep stale bytes out of the new one.
            if (File.Exists(zipPathFileName))
                File.Delete(zipPathFileName);

            // Each record's FileName becomes the entry name and FullFilePath the content source;
            // the streams close before the cleanup loop, which deletes every listed file whose
            // path contains the temp path, such as the version file, log copies and a job export.
            using (var stream = File.OpenWrite(zipPathFileName))
            using (var writer = WriterFactory.Open(stream, ArchiveType.Zip, CompressionType.Deflate))
                foreach (var item in filePathsToZip)
                    writer.Write(item.FileName, item.FullFilePath);

            // cleaning up temp files
            foreach (var file in filePathsToZip)
                if (file.FullFilePath.Contains(path))
                    File.Delete(file.FullFilePath);

            // The archive is reopened for update only after the writer is disposed.
            if(reduceZipSize)
            {
                ReduceZipFileSize(zipPathFileName, 20000000);//Max 20MB
            }

            return zipPathFileName;
        }

        /// <summary>
        /// Builds the list: every file in the system and user Configurations folders, the main log
        /// and scan-controller logs as temp copies with up to ten archived logs each, then the
        /// caller's records. Config and archived-log entries use their full path as entry name, so
        /// the archive mirrors the source folders.
        /// </summary>
        private List<ZipRecord> CreateListOfFilesToZip(List<ZipRecord> additionalPathFileNamesToZip)
        {
            var cm = _markerAPI.ConfigurationManager;

            string systemDir = cm.SystemDirectory;
            string userDir = cm.UserDirectory;

            // The log location comes from the packaged configuration level and is resolved
            // relative to the system directory.
            var appConfig = cm.LoadApplicationConfiguration(ConfigurationLevel.Packaged);
            string logDirectory = appConfig.LoggerConfiguration.DirectoryName;
            logDirectory = Path.Combine(systemDir, logDirectory);
            string logFileName = appConfig.LoggerConfiguration.FileName;
            string logPathFileName = Path.Combine(logDirectory, logFileName);

            // zipping configs
            string configDirectory = "Configurations";
            string packagedConfigPath = Path.Combine(systemDir, configDirectory);
            string localConfigPath = Path.Combine(userDir, configDirectory);
            // Directory.GetFiles throws if either Configurations folder is missing, which aborts
            // the whole export.
            var packagedConfigFiles = Directory.GetFiles(packagedConfigPath, "*");
            var localConfigFiles = Directory.GetFiles(localConfigPath, "*");

            // Tracks scan-controller log paths already listed so controllers sharing one log file
            // add it once.
            var usedLogPaths = new List<string>();
            var filePathsToZip = new List<ZipRecord>();
            foreach (var p in packagedConfigFiles)
                filePathsToZip.Add(new ZipRecord(p, p));
            foreach (var l in localConfigFiles)
                filePathsToZip.Add(new ZipRecord(l, l));

            //ZIP the current log file
            if (File.Exists(logPathFileName))
            {
                //copy file, because it can be locked while copying to zip
                var copiedZipRecord = CopyLockedFileToTemp(logPathFileName);
                filePathsToZip.Add(copiedZipRecord);
                //ZIP log file archives
                var youngestArchivedFiles = GetYoungestArchivedFiles(logPathFileName, 10);
                filePathsToZip.AddRange(youngestArchivedFiles);
            }

            // zipping device log files
            foreach (var device in _markerAPI.DeviceManager.Devices)
            {
                // Only scan controllers contribute logs; other device types are skipped.
                if (device is BaseScanController scanBox)
                {
                    // An explicit LogPath wins; when it is blank the controller is asked for the
                    // path it uses.
                    var deviceLogPath = string.IsNullOrWhiteSpace(scanBox.LogPath) ?
                        scanBox.GetUsedLogPath() : scanBox.LogPath;
                    if (!File.Exists(deviceLogPath))
                        continue;

                    //copy file, because it can be locked while copying to zip
                    var copiedZipRecord = CopyLockedFileToTemp(deviceLogPath);

                    // A path seen before is not listed again, so its copy and its archived logs
                    // appear once; the temp copy above has the same name and target either way.
                    if (!usedLogPaths.Contains(deviceLogPath))
                    {
                        filePathsToZip.Add(copiedZipRecord);
                        //ZIP log file archives
                        var youngestArchivedFiles = GetYoungestArchivedFiles(deviceLogPath, 10);
                        filePathsToZip.AddRange(youngestArchivedFiles);
                    }

                    usedLogPaths.Add(deviceLogPath);
                }
            }

            // add extra files
            foreach (var f in additionalPathFileNamesToZip ?? new List<ZipRecord>())
            {
                // A null FileName falls back to the bare file name, placing the file at the
                // archive root; linked job files keep their LinkedFiles path as entry name.
                filePathsToZip.Add(new ZipRecord(f.FileName ?? Path.GetFileName(f.FullFilePath), f.FullFilePath));
            }

            return filePathsToZip;
        }

        /// <summary>
        /// Copies the file into the temp folder under its own name, overwriting an earlier copy,
        /// and returns a record whose entry name is the original path but whose content is the
        /// copy; the copy is removed by the temp cleanup after zipping.
        /// </summary>
        private ZipRecord CopyLockedFileToTemp(string pathFileName)
        {
            var tempDir = Path.GetTempPath();
            var fileName = Path.GetFileName(pathFileName);
            var copiedFilePathFileName = Path.Combine(tempDir, fileName);
            var info = new FileInfo(pathFileName);
            info.CopyTo(copiedFilePathFileName, true);
            return new ZipRecord(pathFileName, copiedFilePathFileName);
        }

        /// <summary>
        /// Looks in an Archive folder beside the log for files whose names start with the log's
        /// name without extension, newest creation time first, and returns at most
        /// numberOfWantedFiles. Example: for C:\L\app.log it searches C:\L\Archive for app*; with
        /// 15 matches the 10 newest are returned. A missing folder yields an empty array.
        /// </summary>
        private ZipRecord[] GetYoungestArchivedFiles(string logPathFile, int numberOfWantedFiles)
        {
            var filesToZip = Array.Empty<ZipRecord>();

            var archivDirectory = Path.GetDirectoryName(logPathFile) + "\\" + "Archive";
            if (Directory.Exists(archivDirectory))
            {
                var fileNameWithoutExtension = Path.GetFileNameWithoutExtension(logPathFile);
                var orginialArchivedFiles = Directory
                    .GetFiles(archivDirectory, fileNameWithoutExtension + "*")
                    .OrderByDescending(x => new FileInfo(x).CreationTime)
                    .ToArray();
                filesToZip = orginialArchivedFiles
                    .Take(numberOfWantedFiles)
                    .Select(x => new ZipRecord(x, x))
                    .ToArray();
            }

            return filesToZip;
        }

        /// <summary>
        /// Sums the compressed size of all entries and, if it exceeds maxZipFileSize, deletes
        /// entries whose names match 14 digits before zip, smallest digit string first, until the
        /// sum fits. Other entries are never removed, so the archive can stay above the limit when
        /// they alone exceed it.
        /// </summary>
        private void ReduceZipFileSize(string zipPathFileName, long maxZipFileSize)
        {
            var fileTupels = new List<Tuple<ZipArchiveEntry, string>>();
            using (var zipper = ZipFile.Open(zipPathFileName, ZipArchiveMode.Update))
            {
                // get all archived files
                long zippedFileSize = 0;
                // Only the length of this string matters: 14 digits plus four characters for .zip,
                // so 18 characters are counted from the end of a matching name.
                var timeStampEx = "20200728171020";
                var zipEx = ".zip";
                int timeStampExCount = timeStampEx.Length;
                int fileNameExluding = timeStampEx.Length + zipEx.Length;
                foreach (var entry in zipper.Entries)
                {
                    var found = entry.Name;
                    // Example: a 20-character name ending in 14 digits and .zip gives the
                    // substring from index 2 with length 14, the digits alone; the pattern is not
                    // anchored, so the substring is the digits only when they sit right before the
                    // extension.
                    if (Regex.IsMatch(found, $@"\d{{{timeStampExCount}}}.zip", RegexOptions.IgnoreCase))
                    {
                        int cnt = found.Length;
                        var timeStamp = found.Substring(cnt - fileNameExluding, timeStampExCount);
                        fileTupels.Add(new Tuple<ZipArchiveEntry, string>(entry, timeStamp));//create tuple for sorting
                    }
                    // Every entry counts toward the total, matching or not.
                    zippedFileSize += entry.CompressedLength;
                }

                if (zippedFileSize <= maxZipFileSize) return; // no need todo something


                // Equal-length digit strings sort like numbers, so the smallest value is deleted
                // first.
                var zippedOldestFirst = fileTupels.OrderBy(i => i.Item2).ToList();
                // removing oldest first
                for (var index = 0; index < zippedOldestFirst.Count; index++)
                {
                    var fileTupel = zippedOldestFirst[index];
                    long entryCompressedLength = fileTupel.Item1.CompressedLength;
                    // In update mode the deletion is written out when the archive is disposed at
                    // the end of the using block.
                    fileTupel.Item1.Delete();
                    zippedFileSize -= entryCompressedLength;

                    if (zippedFileSize <= maxZipFileSize)
                        break;
                }
            }
        }

        /// <summary>
        /// Saves the job to a memory stream and loads it back, walks the loaded elements to collect
        /// log, input and non-embedded filling-profile files, rewrites each path to
        /// SystemDirectory\LinkedFiles\name, and exports the loaded job to the fixed temp job file.
        /// Linked files that exist are appended to the caller's list with that rewritten path as
        /// entry name, so the packaged job refers to the archive's own layout.
        /// </summary>
        private string CreateJobFile(List<ZipRecord> additionalPathFileNamesToZip)
        {
            var path = Path.GetTempPath();
            JobDefinition reLoadedJob;

            var cm = _markerAPI.ConfigurationManager;
            {
                List<ZipRecord> linkedFiles = new List<ZipRecord>();

                using (MemoryStream s = new MemoryStream())
                {
                    _markerAPI.JobManager.SaveJob(_job, s);
                    // Path rewrites below are made on this loaded job, not on _job.
                    reLoadedJob = _markerAPI.JobManager.LoadJob(s).JobDefinition;
                    foreach (JobElementHolder joh in reLoadedJob.JobElements)
                    {
                        WalkThroughJobElementsAndCollectAllFiles(joh);
                    }
                    // Drops records without a path or whose file is missing; Distinct uses record
                    // value equality, so two elements linking the same file add it once.
                    linkedFiles = linkedFiles
                        .Where(f => !string.IsNullOrEmpty(f.FullFilePath) && File.Exists(f.FullFilePath))
                        .Distinct()
                        .ToList();

                    additionalPathFileNamesToZip.AddRange(linkedFiles);

                    // Visits an element, then its children depth first, adding every path found to
                    // linkedFiles.
                    void WalkThroughJobElementsAndCollectAllFiles(JobElementHolder joh)
                    {
                        //We change the path and export local files to subdirectory to make sharing complete Jobs easier
                        // Not all job elements have logs
                        if (joh.JobElement is IMarkableElementWithLogFile withLog)
                        {
                            var zr = CreateZipRecord(withLog.LogPath);
                            linkedFiles.Add(zr);
                            // The element is pointed at the entry name, so the exported job refers
                            // to where the file lands in the archive.
                            withLog.LogPath = zr.FileName;
                        }

                        if (joh.JobElement is IMarkableElementWithInputFile withInput)
                        {
                            var zr = CreateZipRecord(withInput.FilePath);
                            linkedFiles.Add(zr);
                            withInput.FilePath = zr.FileName;
                        }

                        if (joh.JobElement is BaseMarkableVectorGraphic svgBase)
                        {
                            foreach (var fillingProfile in svgBase.FillingProfiles)
                            {
                                if (fillingProfile is OBNELIN.Marker.VectorGraphicElement.Filling.VectorGraphicFillingProfile profile)
                                    if (!profile.Embed)
                                    {
                                        // Embedded profiles carry their data inside the job and
                                        // need no file.
                                        var zr = CreateZipRecord(profile.FilePath);
                                        linkedFiles.Add(zr);
                                        profile.FilePath = zr.FileName;
                                    }
                            }
                        }

                        ZipRecord CreateZipRecord(string filePath)
                        {
                            // A null path yields a record with no paths, removed later by the
                            // existence filter; the element's path stays null.
                            if (filePath == null)
                                return new ZipRecord(null, null);
                            return new ZipRecord(Path.Combine(cm.SystemDirectory, "LinkedFiles", Path.GetFileName(filePath)), filePath);
                        }

                        // Recursion covers nested elements at any depth.
                        if (joh.Children.Count > 0)
                            foreach (JobElementHolder child in joh.Children)
                                WalkThroughJobElementsAndCollectAllFiles(child);
                    }
                }

                string jobExportFile = Path.Combine(path, ObrotorActiveJobFileName);

                using (FileStream fs = new FileStream(jobExportFile, FileMode.Create))
                {
                    // FileMode.Create above truncates an earlier export of the same name before
                    // the job is written in rg format.
                    _markerAPI.JobManager.ExportJob(reLoadedJob, fs, "rg");
                    fs.Close();
                    return jobExportFile;
                }
            }
        }

        /// <summary>
        /// Serializes a MailMessage to an .eml file through reflection: it builds the framework's
        /// internal MailWriter on the file stream, calls MailMessage's non-public Send with it,
        /// then closes the writer. If a lookup by name finds nothing, the following call throws.
        /// </summary>
        private void SaveEmlFile(MailMessage message, string filename, bool addUnsentHeader = true)
        {
            using (var filestream = System.IO.File.Open(filename, FileMode.Create))
            {
                // Written ahead of the MIME headers; mail clients that honor X-Unsent open the
                // file as an editable draft.
                if (addUnsentHeader)
                {
                    var binaryWriter = new BinaryWriter(filestream);
                    binaryWriter.Write(Encoding.UTF8.GetBytes("X-Unsent: 1" + Environment.NewLine));
                }

                Assembly assembly = typeof(SmtpClient).Assembly;
                Type mailWriterType = assembly.GetType("System.Net.Mail.MailWriter");
                ConstructorInfo mailWriterContructor = mailWriterType.GetConstructor(
                    BindingFlags.Instance | BindingFlags.NonPublic,
                    null,
                    new Type[] { typeof(Stream) },
                    null
                );
                object mailWriter = mailWriterContructor.Invoke(new object[] { filestream });

                // Call the Send method on the MailMessage object to get the contents of the email 
                MethodInfo sendMethod = typeof(MailMessage).GetMethod(
                    "Send",
                    BindingFlags.Instance | BindingFlags.NonPublic
                );

                // The two booleans are passed as they stand; output follows the header above
                // because both share the stream.
                sendMethod.Invoke(
                    message,
                    BindingFlags.Instance | BindingFlags.NonPublic,
                    null,
                    new object[] { mailWriter, true, true },
                    null
                );

                // Finally we can call the Close method on the MailWriter object to prevent subsequent writes to it
                MethodInfo CloseMethod = mailWriter.GetType().GetMethod(
                    "Close",
                    BindingFlags.Instance | BindingFlags.NonPublic
                );

                CloseMethod.Invoke(
                    mailWriter,
                    BindingFlags.Instance | BindingFlags.NonPublic,
                    null,
                    new object[] { },
                    null
                );
            }
        }

        /// <summary>
        /// Reads the .eml line by line, replaces every line containing From: with a To line holding
        /// the configured support address, and rewrites the file with the platform newline. The
        /// match is a substring test, so any line holding that text is replaced; with no configured
        /// address the line becomes To: followed by nothing.
        /// </summary>
        private void ReplaceSenderByRecipient(string fileName)
        {
            var lines = new List<string>();
            string contactEmailAdress = _markerAPI.ConfigurationManager.SupportEmailAddress;
            using (StreamReader r = new StreamReader(fileName))
            {
                while (true)
                {
                    var line = r.ReadLine();
                    if (line == null)
                        break;
                    if (line.Contains("From:"))
                        line = "To: " + contactEmailAdress;

                    lines.Add(line);
                }
                r.Close();
            }
            using (StreamWriter writer = new StreamWriter(fileName))
            {
                foreach (var line in lines)
                    writer.WriteLine(line);
                writer.Close();
            }
        }

        /// <summary>
        /// Pairs the entry name inside the archive with the file read from disk; as a record it
        /// compares by value, which Distinct relies on.
        /// </summary>
        private record ZipRecord(string FileName, string FullFilePath);
    }
}
