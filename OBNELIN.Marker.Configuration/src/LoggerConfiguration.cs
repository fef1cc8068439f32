using OBNELIN.Marker.Common;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System;

namespace OBNELIN.Marker.Configuration
{
    /// <summary>
    /// Configuration for <see cref="ILoggerManager"/>
    /// </summary>
    public class LoggerConfiguration
    {
        public const string CustomerLoggerName = "RAYGUDECustomer";

        internal const string DefaultLayout = "${longdate:universalTime=false}\t${level}\t${threadid}\t${message}\t${exception:format=@}";
        /// <summary>
        /// Adds padded class and method callsite columns. InitializeDefault replaces this layout
        /// with DefaultLayout.
        /// </summary>
        internal const string DefaultDebugLayout = "${longdate:universalTime=false}\t${level}\t${callsite:className=True:includeSourcePath=False:methodName=False:includeNamespace=False:padding=-25:fixedLength=True}\t${callsite:className=False:includeSourcePath=False:methodName=True:includeNamespace=False:padding=-25:fixedLength=True}\t${threadid}\t${message}\t${exception:format=@}";

        /// <summary>
        /// The directory name for log files. relative path from <see cref="ApplicationConfiguration.ApplicationDataDirectory"/>
        /// </summary>
        public string DirectoryName { get; set; } = "Logs\\";

        /// <summary>
        /// The log file name
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// Whether to archive the old log file opening the logger
        /// </summary>
        public bool? ArchiveOldFileOnStartup { get; set; }

        /// <summary>
        /// Whether to delete the old log file opening the logger
        /// </summary>
        public bool? DeleteOldFileOnStartup { get; set; }
        /// <summary>
        /// The maximum of archive log files. 0 -> infinite
        /// </summary>
        public int? MaxArchiveFiles { get; set; }

        /// <summary>
        /// Archive log file when the current log file exceeds this size. (Byte)
        /// </summary>
        public int? ArchiveAboveSize { get; set; }

        public ISet<LoggerLevel> Levels { get; set; }

        public EscapedText Layout { get; set; }


        public LoggerConfiguration()
        {
            Levels = new HashSet<LoggerLevel>();
            Layout = new EscapedText(DefaultLayout);
        }

        /// <summary>
        /// Levels is refilled in place, so the set object stays the same. Layout is taken by
        /// reference.
        /// </summary>
        public void ApplySettings(LoggerConfiguration source)
        {
            Levels.Clear();
            Levels.UnionWith(source.Levels);

            FileName = source.FileName;
            DirectoryName = source.DirectoryName;

            ArchiveOldFileOnStartup = source.ArchiveOldFileOnStartup;
            DeleteOldFileOnStartup = source.DeleteOldFileOnStartup;

            MaxArchiveFiles = source.MaxArchiveFiles;
            ArchiveAboveSize = source.ArchiveAboveSize;

            Layout = source.Layout;
        }

        /// <summary>
        /// The nullable properties separate "not set" from an explicit false or 0, so only unset
        /// values get defaults.
        /// </summary>
        internal void InitializeDefault()
        {
            if (Levels.Count == 0)
            {
                Levels.Add(LoggerLevel.Debug);
                Levels.Add(LoggerLevel.Error);
                Levels.Add(LoggerLevel.Warn);
                Levels.Add(LoggerLevel.Info);
            }

            if (string.IsNullOrWhiteSpace(FileName))
            {
                var assembly = Assembly.GetEntryAssembly();
                // The entry assembly can be null, which gives "LogFile.log". A null assembly name
                // gives just ".log".
                var fileName = assembly != null ? assembly.GetName().Name ?? "" : "LogFile";

                FileName = fileName + ".log";
            }

            ArchiveOldFileOnStartup ??= true;
            DeleteOldFileOnStartup ??= false;
            MaxArchiveFiles ??= 10;
            // 10000000 bytes is 10 MB in decimal units, about 9.5 MiB.
            ArchiveAboveSize ??= 10000000;

            // A stored debug layout never survives initialization and is reset to the plain
            // layout. Other custom layouts are kept.
            if (Layout == null || Layout.Text == DefaultDebugLayout)
            {
                Layout = new EscapedText { Text = DefaultLayout };
            }
        }

    }
}
