/*
 * Defines the command catalog for a text-based remote client and turns comma-separated input into
 * command objects. Three arrays list remote, retired and client-side commands. GetCommand and
 * ParseCommands look names up in the local list first, then the remote one. ParseCommands splits
 * input on unescaped commas, closes each command at an eol token (or at text following one),
 * rejoins comma-split JSON values, and builds one RemoteClientCommand per command; Parse and
 * IsCommand narrow that to exactly one. PrintRemote and PrintHelp format the same catalog as
 * string pairs or as colored console output through Cprint and Cprintln.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace RemoteClient
{
    /// <summary>
    /// The catalog arrays are instance fields, so each instance builds its own copy; nothing in
    /// this class writes to them after construction.
    /// </summary>
    internal class RemoteClientCommands
    {
        /// <summary>
        /// Every name is lowercase, because lookups compare lowercased input with ordinal equality.
        /// Every Parameter list ends with the eol token, which both help printers drop when they
        /// insert optional parameters before a final eol. NamedParameter, set for setpen,
        /// settransformation, modifyjobvariable and setparameter, is passed on only by
        /// ParseCommands here, and becomes -1 for names not found.
        /// </summary>
        internal RemoteClientCommand[] RemoteCommands = new[] {
            new RemoteClientCommand { Name = "abort", Parameter = ["eol"], Remark = "aborts a running job" },
            new RemoteClientCommand { Name = "arm", Parameter = ["eol"], Remark = "arms the laser" },
            new RemoteClientCommand { Name = "assignscanheads", Parameter = ["<scanControllerShortLabel>", "<scanHead1ShortLabel>", "<scanHead2ShortLabel>", "eol"], Remark = "assigns scan heads to the scan controller", Sample = ["SP-ICE-3 for test", "Scan head for test", "", "eol"] },
            new RemoteClientCommand { Name = "blockgui", Parameter = ["<allowGuiToUnblock>", "eol"], Remark = "blocks OBROTOR's GUI <allowGuiToUnblock> must be 'true' or 'false', true = cancel button is enabled", Sample = ["true", "eol"] },
            new RemoteClientCommand { Name = "upload", Parameter = ["eol"], Remark = "uploads the current job to the card" },
            new RemoteClientCommand { Name = "close", Parameter = ["eol"], Remark = "closes the current job" },
            new RemoteClientCommand { Name = "closeall", Parameter = ["eol"], Remark = "closes all jobs" },
            new RemoteClientCommand { Name = "enableevent", Parameter = ["<type>", "eol"], Remark = "with <type> = BarcodeContentEvent | ExecutionErrorEvent | JobFinishedEvent | JobStartedEvent | JobValidationEvent (subscribes the event type)", Sample = ["BarcodeContentEvent"] },
            new RemoteClientCommand { Name = "disableevent", Parameter = ["<type>", "eol"], Remark = "with <type> = BarcodeContentEvent | ExecutionErrorEvent | JobFinishedEvent |JobStartedEvent | JobValidationEvent (unsubscribes the event type)", Sample = ["BarcodeContentEvent"] },
            new RemoteClientCommand { Name = "enablepointer", Parameter = ["eol"], Remark = "switches the pointer on" },
            new RemoteClientCommand { Name = "disablepointer", Parameter = ["eol"], Remark = "switches the pointer off" },
            new RemoteClientCommand { Name = "disarm", Parameter = ["eol"], Remark = "disarms the laser" },
            new RemoteClientCommand { Name = "executor", Parameter = ["<type>", "eol"], Remark = "with <type> = host | quick | card (sets the executor type)", Sample = ["card"] },
            new RemoteClientCommand { Name = "executormode", Parameter = ["<executonMode>", "eol"], Remark = $"sets the execution mode\r\nwith: - <executionMode>\t= all | active", Sample = ["all"] },
            new RemoteClientCommand { Name = "getexecutionstatistic", Parameter = ["eol"], Remark = "get job execution statistic" },
            new RemoteClientCommand { Name = "getjobelements", Parameter = ["eol"], Remark = "retrieves the labels of all job elements defined in the job", },
            new RemoteClientCommand { Name = "getjobpens", Parameter = ["eol"], Remark = "retrieves the data of all pens used in currently active job", },
            new RemoteClientCommand { Name = "getpennumbers", Parameter = ["<job element name>", "eol"], Remark = "retrieves the pen numbers of all pens used in the given job element", },
            new RemoteClientCommand { Name = "getpens", Parameter = ["<job element name>", "eol"], Remark = "retrieves the data of all pens used in the given job element", },
            new RemoteClientCommand { Name = "setpen", NamedParameter = 1, Parameter = ["<Pen number>", "<Property1>", "<Property1Value>", "<Property2>", "<Property2Value>", "eol"], Remark = "set pens values, input format property, value, property, value.\r\n" +
                                                                                                      "valid property names:\r\n" +
                                                                                                      " - BeamProfileID\r\n" +
                                                                                                      " - JumpDelay\r\n" +
                                                                                                      " - JumpSpeed\r\n" +
                                                                                                      " - LaserFrequency\r\n" +
                                                                                                      " - LaserPower\r\n" +
                                                                                                      " - LmWidth\r\n" +
                                                                                                      " - MarkDelay\r\n" +
                                                                                                      " - MarkSpeed\r\n" +
                                                                                                      " - SecondaryPower\r\n" +
                                                                                                      " - MagnificationSpeed\r\n" +
                                                                                                      " - MagnificationFactor\r\n" +
                                                                                                      " - ZoomAsyn"},
            new RemoteClientCommand { Name = "modifytext", Parameter =["<job element name>", "<new text>", "eol"], Remark = "sets the text in Barcode and Text job elements; commas in the text can be escaped with '\\'", Sample = ["Barcode1", "commas (\\,) in the text can be escaped with '\\' backslash!"] },
            new RemoteClientCommand { Name = "modifytransformation", Parameter =["<job element name>", "<rotation>", "<scaleX>", "<scaleY>", "<scaleZ>", "<offsetX>", "<offsetY>", "<offsetZ>", "eol"],
                                      OptionallyParameter = ["<mode>"],
                                      Remark = $"sets the job element's transformation, optional:\r\n- <mode>  => transformation mode \"absolute|abs\" or \"relative|rel\"",
                                      Sample = ["Barcode1", "1", "1.1", "1", "1", "10000", "20000", "0", "eol"] },
            new RemoteClientCommand { Name = "transform", Parameter = ["<rotation>", "<scaleX>", "<scaleY>", "<scaleZ>", "<offsetX>", "<offsetY>", "<offsetZ>", "eol"],
                                      OptionallyParameter = ["<scope>", "<mode>"],
                                      Remark = $"sets the process transformation, optional:\r\n- <scope> => scope name of scan controller. default is \"job\", mean transformation for the hole job.\r\n- <mode>  => transformation mode \"absolute|abs\" or \"relative|rel\"",
                                      Sample = ["1", "1.1", "1", "1", "10000", "20000", "0", "job", "rel", "eol"] },
            new RemoteClientCommand { Name = "gettransformation", Parameter = ["<job element name>", "eol"], Remark = $"get transformation of job element or all elements, if job element name is empty", Sample = ["Barcode1", "eol"] },
            new RemoteClientCommand { Name = "settransformation", NamedParameter = 0, Parameter = ["JobElement", "<job element name>", "<Property1>", "<Property1Value>", "<Property2>", "<Property2Value>", "eol"], Remark = "modified transformation of job elements. Valid property names:\r\n" +
                                                                                                     "\t- mode (absolute|relative)\r\n" +
                                                                                                     "\t- rotation\r\n" +
                                                                                                     "\t- scaleX\r\n" +
                                                                                                     "\t- scaleY\r\n" +
                                                                                                     "\t- scaleZ\r\n" +
                                                                                                     "\t- offsetX\r\n" + 
                                                                                                     "\t- offsetY\r\n" +
                                                                                                     "\t- offsetZ\r\n" +
                                                                                                     "Multiple job elements can be updated at once by appending another sequence starting with \"JobElement\"",
                Sample = ["JobElement,Barcode1,offsetX,-99114.114114114142,offsetY,-99114.114114114127,offsetZ,0", "eol"] },
            new RemoteClientCommand { Name = "setlaseronproperties", Parameter = ["<job element name>", "<mode>", "<value>", "eol"], Remark = "modified laser on properties of job elements. Valid mode values:\r\n" +
                                                                                                                                              "\t- Pulse\r\n" +
                                                                                                                                              "\t- Time" },
            new RemoteClientCommand { Name = "open", Parameter = ["<path>", "eol"], Remark = "loads a job from file; commas in the file name can be escaped with '\\'" },
            new RemoteClientCommand { Name = "refreshviewport", Parameter = ["eol"], Remark = "refresh the OBROTOR viewport." },
            new RemoteClientCommand { Name = "renderasbitmap", Parameter = ["<path>", "<imageSize>", "eol"], Remark = "saves the current job in its workspace as raster graphic", Sample = ["renderasbitmap.png", "3000"] },
            new RemoteClientCommand { Name = "resetincrement", Parameter = ["<job element name 1>", "eol"],
                                      OptionallyParameter = ["<job element name 2>", "<job element name 3>", "<job element name 4>", "<job element name N>"],
                                      Remark = "set (reset) the current value of text element to the start value.", Sample =["Text1", "Text5"] },
            new RemoteClientCommand { Name = "run", Parameter = ["eol"], Remark = "starts the marking" },
            new RemoteClientCommand { Name = "save", Parameter = ["<path>", "eol"], Remark = "saves the current job; commas in the file name can be escaped with '\\'" },
            new RemoteClientCommand { Name = "setactivejob", Parameter = ["<jobLabel>", "eol"], Remark = "sets the active job to the given one" },
            new RemoteClientCommand { Name = "setpreviewparameters", Parameter = ["<previewAll>", "<previewMode>", "<previewspeed>", "eol"], Remark = "sets the preview parameters\r\n" +
                                                                                                                                "  with: - <previewAll> = true | false \r\n" +
                                                                                                                                "        - <previewMode> = 0 | 1 | 2 | 3 | 4,  with 0: Everything, 1: Outline, 2: Rectangle, 3: Envelope, 4: Thumb \r\n" +
                                                                                                                                "        - <previewSpeed> = 0.005 .. 10, unit: m/s ",
                                                                                                                                            Sample = ["false", "1", "0.010", "eol"] },
            new RemoteClientCommand { Name = "modifyjobvariable", NamedParameter = 2, Parameter = ["<variable name>", "<value>", "eol"], Remark = "modify existing job variable. It's possible to use more than one parameter per command.",
                                      Sample = ["Var1", "false", "Var2", "2500"]
            },
             new RemoteClientCommand { Name = "setparameter", NamedParameter = 2, Parameter = ["<parameter name>", "<value>", "eol"], Remark = "set remoteclient parameter for example: AutoRenderViewport (true|false) or RenderViewportTimeout (number). It's possible to use more than one parameter per command.",
                                      Sample = ["AutoRenderViewport", "false", "RenderViewportTimeout", "2500"]
            },
            new RemoteClientCommand { Name = "startpreview", Parameter =["eol"], Remark = "starts a preview of the current job" },
            new RemoteClientCommand { Name = "stoppreview", Parameter = ["eol"], Remark = "stops a running preview" },
            new RemoteClientCommand { Name = "unblockgui", Parameter = ["eol"], Remark = "unblocks the GUI if blocked before" },
            new RemoteClientCommand { Name = "wait", Parameter = ["<eventName>", "<timeoutTime>", "eol"], Remark = "with <eventName> = JobFinishedEvent | WorkspaceRefreshedEvent, timeout in ms (waits for receiving the given event)" },
            new RemoteClientCommand { Name = "setscanheadbias", Parameter = ["<Scanhead name>", "<axis index>", "<axis offset>", "eol"], OptionallyParameter = ["<calibration file index>", "<mode>"],
                                      Remark = $"set scanhead bias parameter:\r\n" +
                                               $"axis index : \r\n" +
                                               $"  - z      : 2\r\n" +
                                               $"  - zoom   : 3\r\n" +
                                               $"  - sensor : 4\r\n" +
                                               $"  - aux    : 5\r\n" +
                                               $"axis offset: number in µm\r\n" +
                                               $"calibration file index: 0-3 (default 0)\r\n" +
                                               $"mode\t   : laser|pointer (default laser)",
                                      Sample = ["Scanhead1", "z", "100"]
            },
            new RemoteClientCommand { Name = "setglobalscale", Parameter = ["<power scale>", "<speed scale>", "eol"], Sample = ["0.55,1.16"] } };

        /// <summary>
        /// Retired names, each with a Remark that points to its replacement. GetCommand and
        /// ParseCommands search only LocalCommands and RemoteCommands, so input naming one of these
        /// is parsed with type unknown.
        /// </summary>
        internal RemoteClientCommand[] ObsoleteCommands = new[] {
            new RemoteClientCommand { Name = "download", Parameter = ["<job element name>", "<new text>", "eol"], Remark = "Command 'download' is obsolete - use 'upload' instead" },
            new RemoteClientCommand { Name = "modify", Parameter = ["eol"], Remark = "Command 'modify' is obsolete - use 'modifytext' instead" }
        };

        /// <summary>
        /// Commands handled by the client itself, all typed local. Several carry no Parameter list,
        /// and PrintHelp prints a comma before their parameters only when the list is non-empty.
        /// </summary>
        internal RemoteClientCommand[] LocalCommands = new[] {
            new RemoteClientCommand { Name = "address", Parameter = ["<IP address>", "<port>"], Type = RemoteClientCommand.CommandType.local },
            new RemoteClientCommand { Name = "clear", Remark = "clears terminal", Type = RemoteClientCommand.CommandType.local },
            new RemoteClientCommand { Name = "connect", Remark = "connects with the known IP address and port - either the defaults or the ones given with the 'address' command", Type = RemoteClientCommand.CommandType.local },
            new RemoteClientCommand { Name = "disconnect", Remark = "disconnects from the server", Type = RemoteClientCommand.CommandType.local, Parameter = ["eol"]},
            new RemoteClientCommand { Name = "exit", Remark = "exits this software", Type = RemoteClientCommand.CommandType.local },
            new RemoteClientCommand { Name = "help", Remark = "shows this help", Type = RemoteClientCommand.CommandType.local } };

        /// <summary>
        /// Resolves a Command by its lowercased ToString text, so a value printing as Run looks up
        /// run; local entries are checked before remote ones. The result copies Parameter and
        /// Sample into fresh arrays, so callers can change them without touching the catalog. It
        /// also takes over Name, Type and Remark and starts with empty Values; other members stay
        /// as a new RemoteClientCommand initializes them.
        /// </summary>
        internal RemoteClientCommand GetCommand(Command command)
        {
            var normalizedName = command.ToString().ToLower();
            var commandToCopy =  LocalCommands.FirstOrDefault(c => c.Name == normalizedName) ?? RemoteCommands.FirstOrDefault(c => c.Name == normalizedName);
            // An unmatched name gives null rather than an exception, so callers must check the
            // result.
            if (commandToCopy == null)
                return null;

            // return a new instance of the command
            return new RemoteClientCommand
            {
                Name = commandToCopy.Name,
                Type = commandToCopy.Type,
                Remark = commandToCopy.Remark,
                Parameter = new List<string>(commandToCopy.Parameter).ToArray(),
                Sample = new List<string>(commandToCopy.Sample).ToArray(),
                Values = []
            };
        }

        #region ParseCommands

        /// <summary>
        /// Parses the given string into a command instance and validates its parameter count.
        /// Expects to have exactly one command.
        /// </summary>
        /// <param name="inputString"></param>
        /// <returns>null, when parsing fails, otherwise the command instance</returns>
        internal RemoteClientCommand Parse(string inputString, bool unescapeValues = false)
        {
            // Blank input (zero commands) and input holding several commands, for example
            // run,eol,abort,eol, both yield null; only input that forms exactly one command
            // returns it.
            var result = ParseCommands(inputString, unescapeValues);
            if (result.Length == 1)
                return result[0];
            return null;
        }

        /// <summary>
        /// Parses the complete input string. Primary parsed element is the command, then its parameter will be handled.
        /// The string needs to be formated like:
        /// - command,parameterA,...,parameterX
        ///   - with X >= 0 <= Number of available parameters
        /// - command1,pram0,eol,command2,param0,param1,parem2,...,eol,command3,...
        ///
        /// Commands can contain no parameter - e.g. "download,eol,command2,param0,...,eol".
        ///
        /// Commas in the text parameters can be escaped with a backslash, e.g.: \,
        ///
        /// </summary>
        internal RemoteClientCommand[] ParseCommands(string inputString, bool unescapeValues = false)
        {
            // Normalizes one comma-separated token. Every character below space, such as tab, CR
            // or LF, becomes a space before trimming, so run followed by CRLF yields run, and eol
            // followed by a line break and abort yields "eol  abort", which the main loop then
            // splits after the eol. A null or empty token returns an empty string.
            string CleanCommand(string cmd)
            {
                if (cmd?.Length > 0)
                {
                    var sb = new StringBuilder(cmd);
                    for (int i = sb.Length - 1; i >= 0; --i)
                    {
                        // replace all control characters including line break characters (tab, \n, \r) by white space
                        if (sb[i] < ' ')
                            sb[i] = ' ';
                    }

                    cmd = sb.ToString().Trim();

                    // change "command,EOL" to "command,eol" for downward compatibility
                    if (cmd.Equals("eol", StringComparison.OrdinalIgnoreCase))
                        cmd = "eol";
                }

                return cmd?.Trim() ?? string.Empty;
            }

            // Rejoins values that the comma split broke apart. From the first value starting with
            // { or [, each value is appended with a trailing comma until an eol value; there the
            // last comma is trimmed and the joined text is emitted, followed by the eol. Values
            // before that point pass through unchanged. Example: Barcode1, {"a": 1 and "b": 2}
            // become Barcode1 and {"a": 1,"b": 2}; the space after the original comma is lost
            // because CleanCommand trimmed each piece.
            List<string> HandleJsonString(List<string> values)
            {
                var result = new List<string>();
                string jsonString = string.Empty;
                bool isJsonString = false;
                for (int j = 0; j < values.Count; j++)
                {
                    var value = values[j];

                    // start of json string
                    if (!isJsonString && (value.StartsWith("{") || value.StartsWith("[")))
                    {
                        // The flag is never cleared, so after an eol every further value is also
                        // joined into a new JSON string.
                        isJsonString = true;
                    }

                    // json string seems to be incomplete - assemble the complete json string
                    if (isJsonString)
                    {
                        // end of "sequence"?
                        if (value.Equals("eol", StringComparison.OrdinalIgnoreCase))
                        {
                            // last item
                            jsonString = jsonString.TrimEnd(',');

                            // Skips an empty join, such as an eol directly after a previous eol,
                            // so no empty value is added.
                            if (!string.IsNullOrEmpty(jsonString))
                            {
                                result.Add(jsonString);
                                jsonString = string.Empty;
                            }
                            result.Add(value);
                        }
                        else
                        {
                            // next item
                            jsonString += value;
                            jsonString += ",";
                        }
                    }
                    else
                    {
                        result.Add(value);
                    }
                }

                // last item
                if (!string.IsNullOrEmpty(jsonString))
                {
                    jsonString = jsonString.TrimEnd(',');
                    result.Add(jsonString);
                }
                return result;
            }

            // Builds one command from a cached token list whose first item is the name. An
            // unrecognized name still yields a command: Name is the lowercased input, Type is
            // unknown, NamedParameter is -1 and the arrays are empty. For known names, Parameter,
            // OptionallyParameter and Sample are the catalog's own arrays, not copies as in
            // GetCommand.
            RemoteClientCommand HandleCommands(List<string> commands)
            {
                var normalizedName = commands[0].ToLower();
                // After this lookup, the values are the remaining tokens. An escaped comma becomes
                // a plain comma only when unescapeValues is true (a\,b becomes a,b); otherwise the
                // backslash stays as written.
                var foundCommand = LocalCommands.FirstOrDefault(c => c.Name == normalizedName) ?? RemoteCommands.FirstOrDefault(c => c.Name == normalizedName);

                // Unescape escaped commas.
                List<string> values = unescapeValues
                    ? commands.Skip(1).Select(p => p.Replace(@"\,", ",")).ToList()
                    : commands.Skip(1).Select(p => p).ToList();

                // If the values in a command contain a comma, the parser will create multiple values. 
                // This handles the case where the values are JSON strings or files.
                if (values.Any(e => e.StartsWith("{") || e.StartsWith("[")) && values.Count > 1)
                {
                    // Runs only when there are at least two values and one of them starts with {
                    // or [; a single JSON value has nothing to rejoin.
                    values = HandleJsonString(values);
                }

                return new RemoteClientCommand
                {
                    Name = foundCommand?.Name ?? normalizedName,
                    Parameter = foundCommand?.Parameter ?? [],
                    OptionallyParameter = foundCommand?.OptionallyParameter ?? [],
                    Type = foundCommand?.Type ?? RemoteClientCommand.CommandType.unknown,
                    NamedParameter = foundCommand?.NamedParameter ?? -1,
                    Sample = foundCommand?.Sample ?? [],
                    Remark = foundCommand?.Remark ?? string.Empty,
                    Values = values.ToArray(),
                    Call = foundCommand?.Call};
            }

            // Null, empty or whitespace-only input produces no commands, which Parse turns into
            // null.
            if (string.IsNullOrWhiteSpace(inputString))
                return [];

            // split by regex => use pattern with negative look-behind
            var rawCommandArray = Regex.Split(inputString, @"(?<!\\)[,]").ToArray();

            List<RemoteClientCommand> commandList = [];
            // Collects the name and values of the command being read until an eol token closes it.
            List<string> cachedCommands = [];

            // Tokens come from splitting at commas not preceded by a backslash, so
            // modifytext,Text1,a\,b,eol gives the tokens modifytext, Text1, a\,b and eol.
            foreach (var cmd in rawCommandArray)
            {
                var currentCmd = CleanCommand(cmd);

                // end of last command
                if (currentCmd.StartsWith("eol"))
                {
                    // Handle unparsed last command
                    if (cachedCommands.Count > 0)
                    {
                        // Closes the pending command; an eol with nothing cached, such as a
                        // doubled eol, adds nothing.
                        commandList.Add(HandleCommands(cachedCommands));
                        cachedCommands.Clear();
                    }

                    // return parameter
                    var remainingParameter = CleanCommand(currentCmd[3..]);
                    // Text after the eol in the same token, such as abort from eol followed by a
                    // line break and abort, begins the next command. Commands can therefore be
                    // separated by line breaks without a comma. Any token starting with lowercase
                    // eol is treated this way.
                    if (!string.IsNullOrEmpty(remainingParameter))
                    {
                        cachedCommands.Add(remainingParameter);
                    }
                }
                else
                {
                    // Empty tokens are dropped only while no command name is cached. Once a name
                    // is cached they are kept as empty values, so assignscanheads,A,B,,eol keeps
                    // an empty third value, while the leading empty token of ,run,eol is ignored.
                    if (!string.IsNullOrEmpty(currentCmd) || cachedCommands.Count > 0)
                    {
                        cachedCommands.Add(currentCmd);
                    }
                }
            }

            // handle additional last parameters
            // handle missing eol
            if (cachedCommands.Count > 0)
            {
                // Input that ends without eol still yields its last command; for example, run
                // alone gives one run command.
                var command = HandleCommands(cachedCommands);
                commandList.Add(command);
            }

            return commandList.ToArray();
        }
        #endregion

        internal bool IsCommand(string commandToCheck, string inputString)
        {
            // Parses without unescaping and returns false when the input does not form exactly one
            // command; otherwise the answer comes from the parsed command's own IsCommand check.
            return Parse(inputString)?.IsCommand(commandToCheck) ?? false;
        }

        #region PrintHelp

        /// <summary>
        /// Returns one (syntax, remark) pair per remote command, in name order. When a command has
        /// optional parameters, the final required entry (eol in every remote entry) is dropped,
        /// the optional ones follow in brackets, and eol is added again. Transform therefore
        /// renders as -
        /// transform,&lt;rotation&gt;,...,&lt;offsetZ&gt;[&lt;scope&gt;,&lt;mode&gt;],eol.
        /// </summary>
        internal List<(string, string)> PrintRemote()
        {
            List<(string, string)> result = new();

            foreach (var c in RemoteCommands.OrderBy(x => x.Name))
            {
                var sb = new StringBuilder();
                sb.Append($"- {c.Name}");
                if (c.OptionallyParameter.Length != 0)
                {
                    sb.Append($",{string.Join(",", c.Parameter.Take(c.Parameter.Length - 1))}");  // not showing last (eol)
                    sb.Append($"[{string.Join(",", c.OptionallyParameter)}]");
                    sb.Append($",eol");
                }
                else
                {
                    // Without optional parameters the list is printed as it stands, ending with
                    // eol.
                    sb.Append($",{string.Join(",", c.Parameter)}");
                }
               result.Add(new (sb.ToString(), c.Remark));
            }
            return result;
        }
        /// <summary>
        /// Writes the help text to the console in colored sections: remote commands, local
        /// commands, then event descriptions. A filter narrows both lists by its first value, but
        /// only when it carries two or more values; a null filter, or one with a single value,
        /// shows everything. A non-null filter must hold at least one value, because Values[0] is
        /// read before the length check.
        /// </summary>
        internal void PrintHelp(RemoteClientCommand filter)
        {
            var commands = RemoteCommands;
            var localCommands = LocalCommands;

            if (filter != null)
            {
                // first, we accept only one filter terem
                var filterItem = filter.Values[0];

                // proceed if we want a additional filter and the first passed
                if (filter.Values.Length > 1)
                {
                    // The same term also filters the local commands, so a term can empty a whole
                    // section.
                    commands = commands.Where(x => x.ContainsString(filterItem)).ToArray();
                    localCommands = localCommands.Where(x => x.ContainsString(filterItem)).ToArray();
                }
            }

            // These flags are taken from the filtered lists, so an empty list suppresses its
            // heading as well.
            bool hasRemote = commands.Length != 0;
            bool hasLocal = localCommands.Length != 0;
            // The event section appears only if a remaining remote name contains event, which
            // means enableevent or disableevent; a filter that removes both hides it.
            bool hasEvents = commands.Any(x => x.Name.Contains("event"));

            Cprintln("The following commands are available:\n", ConsoleColor.White);

            commands = commands.OrderBy(x => x.Name).ToArray();
            localCommands = localCommands.OrderBy(x => x.Name).ToArray();

            if (hasRemote)
            {
                Cprintln("\nRemote commands (executed by OBROTOR):\n", ConsoleColor.White);
                foreach (var c in commands)
                {
                    Cprint("- " + c.Name, ConsoleColor.Green);
                    // Required parameters, minus the final eol, print in yellow and optional ones
                    // in cyan, then eol in yellow; unlike PrintRemote, no brackets mark the
                    // optional part.
                    if (c.OptionallyParameter.Length != 0)
                    {
                        Cprint("," + string.Join(",", c.Parameter.Take(c.Parameter.Length-1)), ConsoleColor.Yellow);  // not showing last (eol)
                        Cprint("," + string.Join(",", c.OptionallyParameter), ConsoleColor.Cyan);
                        Cprintln(",eol", ConsoleColor.Yellow);
                    }
                    else
                    {
                        Cprintln("," + string.Join(",", c.Parameter), ConsoleColor.Yellow);
                    }

                    if (!string.IsNullOrEmpty(c.Remark))
                        Cprintln(" " + c.Remark);
                }
            }
            if (hasLocal)
            {
                Cprintln("\nLocal commands (executed by this client):\n", ConsoleColor.White);
                foreach (var c in localCommands)
                {
                    Cprint("- " + c.Name, ConsoleColor.Green);
                    // A comma is printed only before a non-empty parameter list, so disconnect
                    // shows as - disconnect,eol.
                    Cprintln((c.Parameter.Length != 0 ? "," : "") + string.Join(",", c.Parameter), ConsoleColor.Yellow);
                    if (!string.IsNullOrEmpty(c.Remark))
                        Cprintln(" " + c.Remark);
                }
            }
            if (hasEvents)
            {
                Cprintln("\nEvents (can be enabled by enableEvent, <type>, eol)\n", ConsoleColor.White);
                Cprintln("- BarcodeContentEvent: Raised at the start of job execution. Contains the content of the job's first barcode. ", ConsoleColor.Yellow);
                Cprintln("     Message: EVT,BarcodeContentEvent,<jobname>,<data>");
                Cprintln("- ExecutionErrorEvent: Raised when job execution has failed.", ConsoleColor.Yellow);
                Cprintln("     Message: EVT,ExecutionErrorEvent,<jobname>,<type> = Aborted | Executor | Laser | OutOfField | ScanController | ScanHead,<scancontroller (if caused by it, otherwise empty)>");
                Cprintln("- JobFinishedEvent: Raised when job execution has fished.", ConsoleColor.Yellow);
                Cprintln("     Message: EVT,JobFinishedEvent,<jobname>,<scancontroller for OnCard otherwise empty>");
                Cprintln("- JobStartedEvent: Raised when job execution has fished.", ConsoleColor.Yellow);
                Cprintln("     Message: EVT,JobStartedEvent,<jobname>,<scancontroller for OnCard otherwise empty>");
                Cprintln("- JobValidationEvent: Raised when job validation has failed.", ConsoleColor.Yellow);
                Cprintln("     Message: EVT,JobValidationEvent,<jobname>,<message>");
            }
        }
        #endregion

        #region Color Console implementations

        /// <summary>
        /// Adds a newline to the message and leaves color handling to Cprint.
        /// </summary>
        internal static void Cprintln(string message, ConsoleColor? fgcolor = null)
        {
            Cprint(message + "\n", fgcolor);
        }

        /// <summary>
        /// Sets the foreground color only when one is given and resets the console colors right
        /// after writing, so the color never carries over to later output; without a color the
        /// current console color is used.
        /// </summary>
        internal static void Cprint(string message, ConsoleColor? fgcolor = null)
        {
            if (fgcolor.HasValue)
                Console.ForegroundColor = fgcolor.Value;
            Console.Write(message);
            if (fgcolor.HasValue)
                Console.ResetColor();
        }

        #endregion Color Console implementations
    }
}
