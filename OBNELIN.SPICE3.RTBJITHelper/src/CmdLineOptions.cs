/*
 * Holds the command-line settings (address, port and two verbosity switches) that the CommandLine
 * parser fills from the Option attributes, and builds the usage text printed when parsing fails.
 * GetUsage relies on the caller having set LastParserState beforehand. GetUseageWithContext stores
 * an extra line that this and every later GetUsage call print before the usage line.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using CommandLine;
using CommandLine.Text;

namespace OBNELIN.SPICE3.RTBJITHelper
{
    public class CmdLineOptions
    {
        private string _Context;

        /// <summary>
        /// The Default values are applied only when the parser builds the object; a plain new
        /// CmdLineOptions() leaves IPAddress null, PortNumber 0 and both switches false.
        /// </summary>
        [Option('a', "address", Default = "::1", HelpText = "IP - Address to use for connections.")]
        public string IPAddress { get; set; }

        [Option('p', "port", Default = 49374, HelpText = "Port Number to use for connections.")]
        public int PortNumber { get; set; }

        [Option('v', "verbose", Default = false, HelpText = "switch on Verbose Tracing, regardless of NLog.config-file setting.")]
        public Boolean Verbose { get; set; }

        [Option("veryverbose", Default = false, HelpText = "switch on Very Verbose Tracing, regardless of NLog.config-file setting.")]
        public Boolean VeryVerbose { get; set; }

        /// <summary>
        /// Must hold the parser's result before GetUsage runs, because HelpText.AutoBuild reads the
        /// options and parse errors from it.
        /// </summary>
        public ParserResult<CmdLineOptions> LastParserState { get; set; }

        public string GetUsage()
        {
            var assembly = Assembly.GetEntryAssembly();
            string version = FileVersionInfo.GetVersionInfo(assembly.Location).FileVersion;
            object[] attrs = assembly.GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false);
            string copyright = attrs.Length == 0 ? "" : ((AssemblyCopyrightAttribute)attrs[0]).Copyright;
            attrs = assembly.GetCustomAttributes(typeof(AssemblyCompanyAttribute), false);
            string company = attrs.Length == 0 ? "" : ((AssemblyCompanyAttribute)attrs[0]).Company;
            string exeName = assembly.GetName().Name;

            var helpText = HelpText.AutoBuild(LastParserState,
                current => HelpText.DefaultParsingErrorsHandler(LastParserState, current), e => e, false);
            helpText.Heading = new HeadingInfo(exeName, version);
            // With neither attribute present this yields just ", ".
            helpText.Copyright = company + ", " + copyright;

            if (!String.IsNullOrEmpty(_Context))
                helpText.AddPreOptionsLine(_Context);
            helpText.AddPreOptionsLine("Usage: " + exeName + " [OPTIONS]");

            return helpText;
        }

        public string GetUseageWithContext(string context)
        {
            _Context = context;
            return GetUsage();
        }

        public override string ToString()
        {
            // With the parser defaults this gives "veryverbose=False, verbose=False,
            // ipaddress=::1, port=49374".
            return String.Format(
                "veryverbose={0}, verbose={1}, ipaddress={2}, port={3}",
                VeryVerbose,
                Verbose,
                IPAddress,
                PortNumber
            );
        }
    }
}
