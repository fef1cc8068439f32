using JetBrains.Annotations;
using System;
using System.Collections.Generic;
using System.Linq;
using OBNELIN.SPICE3.Driver;

namespace OBNELIN.SPICE3.RTB;

[PublicAPI]
internal class EnhancedProtocol
{
    // Delay between scanhead communication attempts in ms
    private const int ResponseDelay = 10;

    private uint[] splitHeadAndSend(int head, Axes axes, uint[] commands, int timeoutMilliseconds, bool requestResponse, out Axes readAxes, out Axes failedAxes)
    {
        var quad = HasNon3DAxes(axes);

        var headCount = ScannerConfig.GetHeadCount(ScannerConfigManager.Instance.Config.HeadFormat);
        if (quad && head != 0) throw new ArgumentException($"Unable to send the commands for the given axes to head {head}");
        if (quad && ScannerConfig.GetAxisCount(ScannerConfigManager.Instance.Config.HeadFormat) <= 3) throw new ArgumentException($"Given axes do not match the ScanHeadFormat {ScannerConfigManager.Instance.Config.HeadFormat}");
        if (head >= headCount) throw new ArgumentException($"Requested command for head {head} but only {headCount} heads supported.");

        var nAxes = BitsSet(axes);
        if (commands != null && nAxes != commands.Length) throw new ArgumentException($"Number of requested axes ({nAxes}) and number of supplied commands ({commands.Length}) do not match.");
        var results = new uint[nAxes];
        var cmds = commands == null ? null : new uint[3];

        var cmdIndex = 0;
        var resultIndex = 0;

        readAxes = (Axes)0;
        failedAxes = (Axes)0;

        for (var h = 0; h < (quad ? 2 : 1); h++)
        {
            var splitAxes = (Axes)((((int)axes) >> (h * 3)) & 7);
            // if head has no axes, nothing to send
            var headAxes = 0;
            for (var a = 0; a < 3; a++)
            {
                if ((splitAxes & (Axes)(1 << a)) != (Axes)0)
                {
                    if (cmds != null)
                    {
                        if (cmdIndex >= commands.Length) throw new ArgumentException($"Axes and number of commands do not match.");
                        cmds[a] = commands[cmdIndex++];
                    }

                    headAxes++;
                }
                else
                {
                    if (cmds != null) cmds[a] = 0;
                }
            }

            if (headAxes > 0)
            {
                var splitReadAxes = (Axes)0;
                var splitFailedAxes = (Axes)0;
                var response = headCommunication(head, splitAxes, cmds, timeoutMilliseconds, requestResponse, out splitReadAxes, out splitFailedAxes);
                failedAxes = failedAxes | (Axes)((int)splitFailedAxes << (h * 3));
                readAxes = readAxes | (Axes)((int)splitReadAxes << (h * 3));
                if (response != null)
                {
                    // Unpack response only if we requested one
                    for (var a = 0; a < 3; a++)
                    {
                        if ((splitAxes & (Axes)(1 << a)) != (Axes)0) results[resultIndex++] = response[a];
                    }
                }
            }

            head++;
        }

        return results;
    }

    // Returns the number of 1s in a 6-axis value - used to figure out how many responses to require
    internal static int BitsSet(Axes axes)
    {
        var set = 0;
        do
        {
            if (((int)axes & 1) == 1) set++;
            axes = (Axes)((int)axes >> 1);
        } while (axes != 0);

        return set;
    }

    // checks if the SetInput with this parameter was meant for the ISO 6-axis chain i.e. >3D
    internal static bool HasNon3DAxes(Axes axes)
    {
        // any axis beyond X, Y, Z
        return (~7 & (int)axes) != 0;
    }

    private uint[] headCommunication(int head, Axes axes, uint[] commands, int timeoutMilliseconds, bool requestResponse, out Axes readAxes, out Axes failedAxes)
    {
        var device = HeadCommunicationDevice.Instances[head];
        device.Lock(timeoutMilliseconds);
        try
        {
            device.SetReceiveMode(axes, HeadReceiveMode.OnChange);
            device.ClearBuffer();
            device.Write(axes, commands, requestResponse, ResponseDelay);
            if (requestResponse)
            {
                var response = new uint[3];
                readAxes = device.Read(out failedAxes, axes, response, timeoutMilliseconds);
                return response;
            }

            readAxes = (Axes)0;
            failedAxes = (Axes)0;
            return null;
        }
        finally
        {
            device.Unlock();
        }
    }

    /// <summary>
    /// Transmit commands to the scanhead. Does not require or wait for a response.
    /// </summary>
    /// <param name="head">Index of SCANahead to sent to.</param>
    /// <param name="axes">Set of axis (not hashes) to be addressed.</param>
    /// <param name="commands">List of 20-bit integer values to be sent. Length must match number of bit set in axes.</param>
    /// <param name="timeoutMilliseconds">Timeout in milliseconds.</param>
    public void Transmit(int head, Axes axes, uint[] commands, int timeoutMilliseconds)
    {
        splitHeadAndSend(head, axes, commands, timeoutMilliseconds, false, out var readAxes, out var failedAxes);
    }

    /// <summary>
    /// Transmit and Receive commands from SCANahead. Waits for a response.
    /// </summary>
    /// <param name="head">Index of SCANahead to sent to.</param>
    /// <param name="axes">Set of axis (not hashes) to be addressed.</param>
    /// <param name="commands">List of 20-bit integer values to be sent. Length must match number of bit set in axes.</param>
    /// <param name="timeoutMilliseconds">Timeout in milliseconds.</param>
    public uint[] Transceive(int head, Axes axes, uint[] commands, int timeoutMilliseconds)
    {
        var results = splitHeadAndSend(head, axes, commands, timeoutMilliseconds, true, out var readAxes, out var failedAxes);
        if (failedAxes == (Axes)0 && readAxes == axes) return results;
        var failed = (Axes)((int)axes ^ (int)readAxes);
        ScannerCommunicationException ex = null;
        if (failed != (Axes)0)
        {
            ex = new ScannerCommunicationException($"\nCould not successfully receive a reply from scan head {head} for the requested axis/axes {failed} in the allotted time of {timeoutMilliseconds}ms\n" +
                                                   $"Please verify the scanhead's power and cables, and that the correct scan head format is selected (see 'ScannerConfig.HeadFormat').")
            {
                Axes = failed
            };
        }
        else if (failedAxes != (Axes)0)
        {
            ex = new ScannerCommunicationException($"\nCould not successfully receive a reply from scan head {head} for the requested axis/axes {failedAxes}", ex)
            {
                Axes = failedAxes
            };
        }
        else
        {
            ex = new ScannerCommunicationException($"Could not successfully receive a reply from scan head {head} for the requested axis/axes {axes}:", ex)
            {
                Axes = axes
            };
        }
        throw ex;
    }

    /// <summary>Receive command from SCANahead. Sends no command and possibly waits for a subsequent transmisson from the SCANahead.</summary>
    /// <param name="head">Index of SCANahead to sent to.</param>
    /// <param name="axes">Set of axis (not hashes) to be addressed.</param>
    /// <param name="timeoutMilliseconds">Timeout in milliseconds.</param>
    public uint[] Receive(int head, Axes axes, int timeoutMilliseconds)
    {
        return Transceive(head, axes, null, timeoutMilliseconds);
    }

    public static EnhancedProtocol Instance { get; } = new();
}
