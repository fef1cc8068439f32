/*
 * Creates or reuses one process-wide gRPC channel and binds the acquisition, streaming and
 * configuration clients to it, logging each step when a logger exists.
 */
using Grpc.Net.Client;
using NLog;
using OBNELIN.PDA.API;
using OBNELIN.PDA.API.Acquisition;
using OBNELIN.PDA.API.Configuration;
using OBNELIN.PDA.API.Streaming;
using System;

namespace OBNELIN.PDA.ClientLib
{
    /// <summary>
    /// Client variant built on Grpc.Net.Client; it starts the service with the "server" argument.
    /// </summary>
    public class Api : ApiBase
    {
        /// <summary>
        /// Static, so every Api instance in the process shares it, and CreateChannel replaces it
        /// only when the host and port change.
        /// </summary>
        private static GrpcChannel _channel;

        public Api(string serverPath = @"%ProgramFiles%\OBNELIN\ProcessDataAnalyzer\bin\ProcessDataAnalyzer.Service.exe",
                   string target ="http://127.0.0.1:30051/", bool createlogger = false)
                   : base(serverPath, target, true, createlogger)
        {
        }

        protected override void CreateChannel(string target)
        {
            try
            {
                Logger?.Info("Api: Creating gRPC channel for target: {0}", target);
                // Later instances reuse it while the target is the same.
                if (_channel == null || _channel.Target != new Uri(target).Authority)
                {
                    _channel = GrpcChannel.ForAddress(target);
                }
                Acquisition = new AcquisitionClient(_channel);
                Streaming = new StreamingClient(_channel);
                Configuration = new ConfigurationClient(_channel);
                Logger?.Info("Api: gRPC clients initialized.");
            }
            catch (Exception ex)
            {
                Logger?.Error(ex, "Api: Failed to initialize gRPC clients.");
                // Rethrown after logging, so the failure still reaches the caller.
                throw;
            }
        }
    }
}
