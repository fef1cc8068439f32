/*
 * Holds the server's command-line settings, which the CommandLine library fills from the switches
 * named in each Option attribute and falls back to the listed defaults when a switch is absent.
 */
using CommandLine;



namespace OBNELIN.SPICE3.RTB {

  public class CmdLineOptions {


    /// <summary>
    /// The suppression attribute only affects IDE analysis and does not change parsing; with no -p
    /// switch the server listens on 49374.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0060:Nicht verwendete Parameter entfernen", Justification = "Gesetzt durch den Commandline-Parser")]
    [Option('p', "port",
      Default = 49374,
      HelpText = "Port Number to listen on for connections.")]
    public int PortNumber { get; set; }

    [Option('v', "verbose",
      Default = false,
      HelpText = "switch on Verbose Tracing, regardless of NLog.config-file setting.")]
    public bool Verbose { get; set; }

    [Option("veryverbose",
      Default = false,
      HelpText = "switch on Very Verbose Tracing, regardless of NLog.config-file setting.")]
    public bool VeryVerbose { get; set; }

    [Option('s', "stdio",
      Default = false,
      HelpText = "also use stdin/stdout for req/rsp.")]
    public bool UseStdio { get; set; }

    [Option('t', "show-timing",
      Default = false,
      HelpText = "show processing times for requests.")]
    public bool ShowTiming { get; set; }

    [Option("maxdispmsglen",
      Default = 96,
      HelpText = "set max displayed length of messages.")]
    public int MaxDispMsgLen { get; set; }

    [Option("donttruncate",
      Default = false,
      HelpText = "truncate logging of commandLists.")]
    public bool DontTruncateListToString { get; set; }

    /// <summary>
    /// With no -c switch only one connection source is allowed.
    /// </summary>
    [Option('c', "connectionLimit",
      Default = 1,
      HelpText = "maximum number of connections from different IP-Adresses.")]
    public int ConnectionLimit { get; set; }

    public override string ToString() {
      // Only six of the eight settings appear here, so donttruncate and connectionLimit are not
      // shown in this summary.
      return string.Format($"veryverbose={VeryVerbose}, verbose={Verbose}, stdio={UseStdio}, show-timing={ShowTiming}, maxdispmsglen={MaxDispMsgLen}, port={PortNumber}");
    }
  }


}
