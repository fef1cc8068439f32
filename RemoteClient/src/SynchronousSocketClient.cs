/*
 * Program entry that reads an optional address, port and '-f' command file from the arguments,
 * runs RemoteClient.Start and then prints total and per-command run time. With a command file,
 * trimmed lines that are not blank and not '#' comments are queued, and NextCommand replaces
 * Console.ReadLine as Start's input source. NextCommand joins queued lines until one ends in 'eol'
 * and returns 'exit' once the queue is empty, which ends the session.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace RemoteClient
{
    public class SynchronousSocketClient
    {
        #region Public methods

        /// <summary>
        /// Filled before Start runs and consumed from the front by NextCommand.
        /// </summary>
        private static readonly List<string> _inputCommands = new List<string>();

        private static int Main(string[] args)
        {
            string ipAddressStr = string.Empty;
            string portStr = string.Empty;
            // Divisor for the per-command time; stays 1 for interactive use.
            int commands = 1;

            Console.WriteLine("Socket client for communication with the Custom UI\n");
            Console.WriteLine("Type 'help' for showing available commands");

            RemoteClient cl = new RemoteClient();

            Func<string> nextLine = Console.ReadLine;

            Stopwatch sw = new Stopwatch();
            sw.Start();

            // An 'exit' argument returns 0 before connecting; the first other argument is the
            // address, the second the port, and later ones are ignored.
            for (int i = 0; i < args.Length; ++i)
            {
                string arg = args[i];
                if (arg.Equals("exit", StringComparison.OrdinalIgnoreCase))
                {
                    return 0;
                }

                if (arg.Equals("-f"))
                {
                    string fileName = args[i + 1];
                    FileInfo fi = new FileInfo(fileName);
                    if (!fi.Exists)
                    {
                        Console.WriteLine("input file " + fileName + " doesn't exists!");
                        return 1;
                    }

                    _inputCommands.AddRange(File.ReadAllLines(fileName)
                        .Select(x => x.Trim())
                        .Where(x => !string.IsNullOrWhiteSpace(x) && !x.StartsWith("#")));
                    nextLine = NextCommand;
                    Console.WriteLine($"open command file {fi.Name} => {_inputCommands.Count} commands loaded");
                    // Skips the file name so it is not taken as the address or port.
                    ++i;
                    // Holds the total queued line count, so several '-f' files add up.
                    commands = _inputCommands.Count;
                }
                else if (string.IsNullOrEmpty(ipAddressStr))
                {
                    ipAddressStr = arg;
                }
                else if (string.IsNullOrEmpty(portStr))
                {
                    portStr = arg;
                }
            }

            // Start the socket client/event handler Main Loop 
            cl.Start(ipAddressStr, portStr, nextLine);

            sw.Stop();
            // Integer milliseconds are divided before scaling, e.g. 1000 ms over 3 commands gives
            // 333, shown as 0.333 sec; Math.Max keeps an empty file from dividing by zero.
            Console.WriteLine($"runtime = {sw.ElapsedMilliseconds / 1000.0:N3} sec, per command = {sw.ElapsedMilliseconds / Math.Max(commands, 1) / 1000.0:N3} sec");
            return 0;
        }

        /// <summary>
        /// Removes lines from the front and appends them with no separator until one ends in "eol",
        /// so ["arm,", "eol"] yields "arm,eol"; an empty queue yields "exit".
        /// </summary>
        private static string NextCommand()
        {
            string ret = "exit";
            if (_inputCommands.Count > 0)
            {
                StringBuilder sb = new StringBuilder();
                string command;
                do
                {
                    command = _inputCommands[0];
                    sb.Append(command);
                    _inputCommands.RemoveAt(0);
                } while (!command.EndsWith("eol") && _inputCommands.Count > 0);

                ret = sb.ToString();
            }

            // Echoes the command after the prompt so file-driven sessions show each input.
            Console.WriteLine(ret);
            return ret;
        }

        #endregion
    }
}
