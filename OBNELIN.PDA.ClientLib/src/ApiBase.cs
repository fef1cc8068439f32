/*
 * Starts or reuses a local ProcessDataAnalyzer.Service process, lets a subclass open the gRPC
 * channel and clients, then polls until the service answers. The constructors run in a fixed
 * order. The private constructor may set up NLog. The protected constructor starts the process
 * only when the shared static _server is missing or has exited, then calls the abstract
 * CreateChannel, then WaitForServerReady. Because _server is static, every instance in the process
 * shares one server, and StopServer or Dispose on any instance kills it for all of them.
 */
using NLog;
using NLog.Config;
using NLog.Targets;
using OBNELIN.PDA.API;
using OBNELIN.PDA.API.Acquisition;
using OBNELIN.PDA.API.Configuration;
using OBNELIN.PDA.API.Streaming;
using System;
using System.Diagnostics;
using System.Threading;

namespace OBNELIN.PDA.ClientLib
{
    public abstract class ApiBase : IPda, IDisposable
    {
        /// <summary>
        /// Shared by all instances; null means no server is known, and it is reset to null after a
        /// failed start or a stop.
        /// </summary>
        protected static Process _server;
        /// <summary>
        /// Stays null when createlogger is false or NLog setup throws, so every use goes through
        /// ?..
        /// </summary>
        protected readonly NLog.ILogger Logger;
        /// <summary>
        /// Must set Configuration and the other clients for target; the constructor calls it before
        /// WaitForServerReady, which depends on Configuration.
        /// </summary>
        protected abstract void CreateChannel(string target);

        private ApiBase(bool createlogger)
        {
            if (createlogger)
            {
                try
                {
                    LoggingConfiguration config = new LoggingConfiguration();
                    FileTarget fileTarget = new FileTarget("logfile")
                    {
                        FileName = "clientlib.api.log",
                        Layout = "${longdate}|${level:uppercase=true}|${logger}|${message} ${exception:format=ToString}"
                    };
                    ConsoleTarget consoleTarget = new ConsoleTarget("logconsole")
                    {
                        Layout = "${longdate}|${level:uppercase=true}|${logger}|${message} ${exception:format=ToString}"
                    };
                    config.AddRule(NLog.LogLevel.Trace, NLog.LogLevel.Fatal, consoleTarget);
                    config.AddRule(NLog.LogLevel.Trace, NLog.LogLevel.Fatal, fileTarget);
                    // Replaces NLog's process-wide configuration, so it also affects loggers
                    // created elsewhere, including Client's.
                    NLog.LogManager.Configuration = config;
                    Logger = NLog.LogManager.GetCurrentClassLogger();
                    Logger.Debug("NLog programmatic configuration loaded for ApiBase.");
                }
                catch (Exception ex)
                {
                    // A logging failure does not stop construction; Logger stays null and later
                    // calls skip logging.
                    Console.WriteLine($"Failed to configure logging: {ex}");
                }
            }
        }

        // Expose the gRPC clients
        public AcquisitionClient Acquisition { get; protected set; }
        public StreamingClient Streaming { get; protected set; }
        public ConfigurationClient Configuration { get; protected set; }

        protected ApiBase(string serverPath, string target, bool startAsServer, bool createlogger) : this(createlogger)
        {
            Logger?.Info("ApiBase: Initializing with serverPath={0}, target={1}, startAsServer={2}", serverPath, target, startAsServer);
            // A running server from an earlier instance is reused; only a missing or exited one
            // triggers StartServer, which may throw and abort construction.
            if (_server == null || _server.HasExited)
                StartServer(serverPath, target, startAsServer);

            CreateChannel(target);
            // With the default 500 ms poll interval this allows about 20 attempts if each call
            // fails quickly.
            int timeout = 10000;
            // A timeout is only logged; the constructor still returns, so callers may get errors
            // on first use.
            if (!WaitForServerReady(timeout))
                Logger?.Error("ApiBase: Server did not become ready within the expected time.");
        }

        // Wait until a simple RPC is successful, i.e. nothing has thrown exception.
        private bool WaitForServerReady(int timeoutMs = 10000, int pollIntervalMs = 500)
        {
            var sw = Stopwatch.StartNew();
            // Elapsed time includes how long each call takes, so slow failing calls reduce the
            // number of polls.
            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                try
                {
                    var config = Configuration.GetPdaConfig();
                    return true;
                }
                catch (Exception)
                {
                    // Any exception, including a NullReferenceException if Configuration is still
                    // unset, counts as not ready and is retried after the poll interval.
                    Thread.Sleep(pollIntervalMs);
                }
            }
            return false;
        }

        public void StartServer(string serverPath, string target, bool startAsServer)
        {
            try
            {
                Logger?.Info("ApiBase: Starting server from path={0}, target={1}, startAsServer={2}", serverPath, target, startAsServer);
                // Expands variables such as %ProgramFiles% in the default path; the working
                // directory becomes the executable's own folder.
                string FilePath = Environment.ExpandEnvironmentVariables(serverPath);
                ProcessStartInfo serverStartInfo = new ProcessStartInfo
                {
                    FileName = FilePath,
                    WorkingDirectory = new System.IO.FileInfo(FilePath).Directory.FullName,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Normal
                };
                // The outer catch clears _server and rethrows, so the next constructor sees no
                // server and tries again.
                StartServer(serverStartInfo, target, startAsServer);
            }
            catch (Exception ex)
            {
                Logger?.Error(ex, "ApiBase: Failed to start server.");
                _server = null;
                throw;
            }
        }

        public void StartServer(ProcessStartInfo serverStartInfo, string target, bool startAsServer)
        {
            try
            {
                Logger?.Info("ApiBase: Killing existing PDA server processes if any.");
                // Every process with this name is killed before a new one starts, including one
                // that a previous instance stored in _server.
                var processes = Process.GetProcessesByName("ProcessDataAnalyzer.Service");
                if (processes.Length != 0)
                {
                    foreach (Process p in processes)
                    {
                        try
                        {
                            Logger?.Info("ApiBase: Killing process {0} (PID={1})", p.ProcessName, p.Id);
                            p.Kill();
                        }
                        catch (Exception killEx)
                        {
                            // A process that cannot be killed is logged and skipped, and startup
                            // continues.
                            Logger?.Warn(killEx, "ApiBase: Failed to kill process {0} (PID={1})", p.ProcessName, p.Id);
                        }
                    }
                }

                _server = new Process
                {
                    StartInfo = serverStartInfo
                };
                if (startAsServer)
                    _server.StartInfo.Arguments += " server ";
                _server.StartInfo.Arguments += target;
                try
                {
                    _server.Start();
                    Logger?.Info("ApiBase: Server process started (PID={0})", _server.Id);
                }
                catch (Exception ex)
                {
                    Logger?.Error(ex, "ApiBase: Failed to start server process.");
                    throw;
                }
            }
            catch (Exception ex)
            {
                // Clears _server so a failed start leaves no stale process object, then rethrows
                // to the caller.
                Logger?.Error(ex, "ApiBase: Failed to start server.");
                _server = null;
                throw;
            }
        }

        public void StopServer()
        {
            Logger?.Info("ApiBase: Stopping server.");
            try
            {
                // Standard input is closed only when the caller's ProcessStartInfo redirected it;
                // the path-based overload never sets that.
                if (_server?.StartInfo.RedirectStandardInput == true)
                    _server.StandardInput.Close();
            }
            catch (Exception ex)
            {
                Logger?.Warn(ex, "ApiBase: Exception closing server standard input.");
            }

            try
            {
                // Kill failures, such as on an already exited process, are only logged; _server is
                // cleared either way.
                _server?.Kill();
                Logger?.Info("ApiBase: Server process killed.");
            }
            catch (Exception ex)
            {
                Logger?.Warn(ex, "ApiBase: Exception killing server process.");
            }
            _server = null;
        }

        public virtual void Dispose()
        {
            Logger?.Info("ApiBase: Disposing and stopping server.");
            // Stops the shared server, so other live instances lose it too.
            StopServer();
        }
    }
}
