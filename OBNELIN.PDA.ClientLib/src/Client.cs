/*
 * Connects to an already running service through Grpc.Net.Client without starting or stopping any
 * process. The public constructor first runs the private one, which may install a console and file
 * NLog configuration. It then opens one channel to target and builds the three clients over it.
 * Dispose shuts that channel down synchronously.
 */
using Grpc.Net.Client;
using NLog;
using NLog.Config;
using NLog.Targets;
using OBNELIN.PDA.API;
using OBNELIN.PDA.API.Acquisition;
using OBNELIN.PDA.API.Configuration;
using OBNELIN.PDA.API.Streaming;
using System;

namespace OBNELIN.PDA.ClientLib
{
    public class Client : IPda, IDisposable
    {
        /// <summary>
        /// Each Client owns its own channel, and Dispose shuts down only that instance's channel.
        /// </summary>
        private GrpcChannel _channel;
        /// <summary>
        /// Null when createlogger is false or setup fails, so all calls use ?..
        /// </summary>
        private readonly NLog.ILogger _logger;
        private Client(bool createlogger)
        {
            if (createlogger)
            {
                try
                {
                    LoggingConfiguration config = new LoggingConfiguration();
                    FileTarget fileTarget = new FileTarget("logfile")
                    {
                        FileName = "clientlib.client.log",
                        Layout = "${longdate}|${level:uppercase=true}|${logger}|${message} ${exception:format=ToString}"
                    };
                    ConsoleTarget consoleTarget = new ConsoleTarget("logconsole")
                    {
                        Layout = "${longdate}|${level:uppercase=true}|${logger}|${message} ${exception:format=ToString}"
                    };
                    config.AddRule(NLog.LogLevel.Trace, NLog.LogLevel.Fatal, consoleTarget);
                    config.AddRule(NLog.LogLevel.Trace, NLog.LogLevel.Fatal, fileTarget);
                    // Replaces NLog's process-wide configuration, including any set up by ApiBase.
                    NLog.LogManager.Configuration = config;
                    _logger = NLog.LogManager.GetCurrentClassLogger();
                    _logger.Debug("NLog programmatic configuration loaded for Client.");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Failed to configure logging: {ex}");
                }
            }
        }
        public AcquisitionClient Acquisition { get; }
        public StreamingClient Streaming { get; }
        public ConfigurationClient Configuration { get; }

        /// <summary>
        /// Unlike ApiNetFx, logging is on by default and the target goes to GrpcChannel unchanged,
        /// so it must be an absolute URI with a scheme.
        /// </summary>
        public Client(string target = "http://127.0.0.1:30051/", bool createlogger = true) : this(createlogger)
        {
            _logger?.Info("Creating gRPC channel for target: {0}", target);
            _channel = GrpcChannel.ForAddress(target);
            Acquisition = new AcquisitionClient(_channel);
            Streaming = new StreamingClient(_channel);
            Configuration = new ConfigurationClient(_channel);
            _logger?.Info("Client initialized.");
        }

        public void Dispose()
        {
            _logger?.Info("Disposing client and shutting down channel.");
            try
            {
                // Blocks until shutdown finishes; errors, which Wait wraps in AggregateException,
                // are logged and not rethrown, so Dispose does not throw.
                _channel.ShutdownAsync().Wait();
                _logger?.Info("Channel shutdown completed.");
            }
            catch (Exception ex)
            {
                _logger?.Error(ex, "Error during channel shutdown.");
            }
        }
    }
}
