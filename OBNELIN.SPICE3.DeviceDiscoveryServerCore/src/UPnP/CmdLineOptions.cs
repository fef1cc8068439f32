using System.Diagnostics;
using CommandLine;
using CommandLine.Text;
using System.Reflection;

namespace OBNELIN.SPICE3.UPnP {
    public class CmdLineOptions {

        [Option('v', "verbose", DefaultValue = false, HelpText = "Output lots of diagnostic messages.")]
        public bool Verbose { get; set; }

        [Option('a', "alltraffic", DefaultValue = false, HelpText = "Show *all* received packets.")]
        public bool AllTraffic { get; set; }

        [ParserState]
        public IParserState LastParserState { get; set; }

        /// <summary>
        /// The HelpOption attribute has the parser call this when help is asked for; the options
        /// are listed from the Option attributes on this class.
        /// </summary>
        [HelpOption(HelpText = "Display this help screen.")]
        public string GetUsage() {
            var asm = System.Reflection.Assembly.GetEntryAssembly();
            var ver = FileVersionInfo.GetVersionInfo(asm.Location).FileVersion;
            var cpyr = asm.GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false);
            var copyright = cpyr.Length == 0 ? "" : ((AssemblyCopyrightAttribute)cpyr[0]).Copyright;
            var cpnT = asm.GetCustomAttributes(typeof(AssemblyCompanyAttribute), false);
            var company = cpnT.Length == 0 ? "" : ((AssemblyCompanyAttribute)cpnT[0]).Company;
            var prog = asm.GetName().Name;
            var help = new HelpText {
                Heading = new HeadingInfo(prog, ver),  // Not 100% sure about how these map to their actual positions ... !!
                Copyright = company + ", " + copyright,
                AdditionalNewLineAfterOption = true,
                AddDashesToOption = true
            };
            help.AddPreOptionsLine("Usage: " + prog + " [options]");
            help.AddOptions(this);
            return help;
        }

        private string _Context;
        /// <summary>
        /// Stores the context string and returns the same text as GetUsage.
        /// </summary>
        public string GetUseageWithContext(string context) {
            _Context = context;
            return GetUsage();
        }
    }
}
