/*
 * Subclass of ApiBase that talks to the service through Grpc.Core. It always asks for the process
 * to be started in server mode and reduces the target URL to host:port. It keeps one static
 * Channel that all instances share while the target is unchanged. The DNS resolver environment
 * variable is set once per process and cleared on Dispose.
 */
using Grpc.Core;
using NLog;
using OBNELIN.PDA.API;
using OBNELIN.PDA.API.Acquisition;
using OBNELIN.PDA.API.Configuration;
using OBNELIN.PDA.API.Streaming;
using System;

namespace OBNELIN.PDA.ClientLib
{
    public class ApiNetFx : ApiBase
    {
        private static Channel _channel;

        static ApiNetFx()
        {
            // Runs before the first instance is built, and so before any Channel is created here.
            Environment.SetEnvironmentVariable("GRPC_DNS_RESOLVER", "native");
        }

        public ApiNetFx(string serverPath = @"%ProgramFiles%\OBNELIN\ProcessDataAnalyzer\bin\ProcessDataAnalyzer.Service.exe",
                        string target = "http://127.0.0.1:30051",
                        bool createlogger = false)
                        : base(serverPath, target, true, createlogger)
        {
        }

        protected override void CreateChannel(string target)
        {
            try
            {
                // Parse the URI and create the target in the expected format ("host:port")
                var uri = new Uri(target.StartsWith("http") ? target : "http://" + target);
                var finalTarget = $"{uri.Host}:{uri.Port}";
                Logger?.Info("ApiNetFx: Creating gRPC channel with cleaned target: {0}", finalTarget);

                // Created with plaintext credentials; later instances reuse it while the target
                // is the same.
                if (_channel == null || _channel.Target != finalTarget)
                {
                    _channel = new Channel(finalTarget, ChannelCredentials.Insecure);
                }
                Acquisition = new AcquisitionClient(_channel);
                Streaming = new StreamingClient(_channel);
                Configuration = new ConfigurationClient(_channel);
                Logger?.Info("ApiNetFx: gRPC clients initialized successfully.");
            }
            catch (Exception ex)
            {
                Logger?.Error(ex, "ApiNetFx: Failed to initialize gRPC clients.");
                // Rethrowing makes the base constructor fail instead of polling clients that were
                // never created.
                throw;
            }
        }

        public override void Dispose()
        {
            Logger?.Info("ApiNetFx: Disposing and stopping server.");
            // Removes the variable for the whole process, even while other instances still use the
            // shared channel.
            Environment.SetEnvironmentVariable("GRPC_DNS_RESOLVER", null);
            base.Dispose();
        }
    }
}
