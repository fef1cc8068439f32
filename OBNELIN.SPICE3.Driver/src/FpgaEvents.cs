/*
 * Turns the FPGA's interrupt status words into events and error exceptions. A background thread in
 * FpgaEvents blocks on Controller.Instance.Engines.ReadFpgaStatus, takes the PcuIrqStatus from the
 * low 32 bits of each word and an ID from the high 32 bits, and hands the resulting FpgaEventArgs
 * to the callback given at construction, on that same thread. Engine-done words also make the
 * engines handle a pending kick. A receiver holding an error event can call
 * BuildExceptionWithAdditionalFPGAInformation, which maps the status to an exception type and, for
 * scanner monitoring and position errors, reads further details from EngineSysOperations to build
 * the message. Dispose signals the thread to stop and waits briefly for it.
 */
using System;
using System.Threading;
using NLog;

namespace OBNELIN.SPICE3.Driver
{
    public struct FpgaEventArgs
    {
        public PcuIrqStatus Status;
        /// <summary>
        /// For progress events this is the upper word masked to 27 bits, for valid done events the
        /// list ID in the low 25 bits, and otherwise the whole upper word, which turns negative
        /// when its top bit is set.
        /// </summary>
        public int ID;

        /// <summary>
        /// Shifting ID left by this amount moves its bits 0 to 7 onto the masks 1024 to 131072
        /// tested in the position-error case, so each mask there reads one ID bit.
        /// </summary>
        public const int PCU_IRQ_POS_ERROR_SHIFT = 10;
        /// <summary>
        /// An event counts as an error when it carries none of the progress, wakeup or engine-done
        /// bits; a status with any of them set is not an error, even if error bits are set as well.
        /// </summary>
        public bool IsError
            => (Status & (PcuIrqStatus.PCU_IRQ_PROGRESS | PcuIrqStatus.PCU_IRQ_WAKEUP | PcuIrqStatus.PCU_IRQ_ENGINE_DONE)) == 0;

        /// <summary>
        /// Only valid on error events; for any other event it throws ArgumentException instead of
        /// returning an exception.
        /// </summary>
        public ExecutionException BuildExceptionWithAdditionalFPGAInformation()
        {
            if (!IsError)
            {
                throw new ArgumentException($"FpgaEvent is of type {Status} and not an exception!");
            }

            // The cases match exact values, so a Status with several flags set falls through to
            // the generic ExecutionException at the default.
            switch (Status)
            {
                case PcuIrqStatus.PCU_IRQ_ENGINE_ERROR:
                    return new FatalException("FIFO underflow occurred during execution.", FatalExceptionError.FifoUnderflow);
                case PcuIrqStatus.PCU_IRQ_FIFO_OVERFLOW:
                    return new FatalException("FIFO overflow occurred during execution.", FatalExceptionError.FifoOverflow);
                case PcuIrqStatus.PCU_IRQ_SCANNER_ERROR:
                    return new FatalException("Scanner error occurred.", FatalExceptionError.ScannerError);
                case PcuIrqStatus.PCU_IRQ_LASER_ALARM:
                    return new FatalException("Laser Alarm occurred.", FatalExceptionError.LaserAlarm);
                case PcuIrqStatus.PCU_IRQ_POWER0_OVERFLOW:
                    return new PowerOverflowException("Overflow of the power (engine 0) occurred during execution.");
                case PcuIrqStatus.PCU_IRQ_POWER1_OVERFLOW:
                    return new PowerOverflowException("Overflow of the power (engine 1) occurred during execution.");
                case PcuIrqStatus.PCU_IRQ_TIMEOUT:
                    return new WaitTimeoutException();
                case PcuIrqStatus.PCU_IRQ_ABORTED_HW:
                    return new AbortedException();
                case PcuIrqStatus.PCU_IRQ_SCANNER_MONITORING_ERROR:
                {
                    // Head axes and per-axis error counters are read from the hardware when this
                    // method runs, not captured with the event, so they reflect the state at the
                    // time of the call.
                    EngineSysOperations.Instance.GetScannerMonitoringError(out var head0, out var head1, out var errorValues, out var consecutiveErrors);
                    return new ScannerMonitoringException(buildScannerErrorMessage(head0, head1, errorValues, consecutiveErrors), head0, head1);
                }
                case PcuIrqStatus.PCU_IRQ_SCANNER_MONITORING_TIMEOUT:
                {
                    EngineSysOperations.Instance.GetScannerMonitoringTimeout(out var head0, out var head1);
                    return new ScannerMonitoringException(buildScannerTimeoutMessage(head0, head1), head0, head1);
                }
                case PcuIrqStatus.PCU_IRQ_POS_ERROR:
                    // The low nibble of ID gives the head 0 axes and the next nibble the head 1
                    // axes, and the same eight bits pick the letters in the message; for example,
                    // ID 0x12 sets bit 1 (head 0 Y) and bit 4 (head 1 X), giving Head0=[Y] and
                    // Head1=[X].
                    return new OutOfFieldException((Axes)(ID & 0x0F), (Axes)((ID >> 4) & 0x0F),
                        buildPositionErrorMessage(
                            (ID << PCU_IRQ_POS_ERROR_SHIFT & 1024) != 0,
                            (ID << PCU_IRQ_POS_ERROR_SHIFT & 2048) != 0,
                            (ID << PCU_IRQ_POS_ERROR_SHIFT & 4096) != 0,
                            (ID << PCU_IRQ_POS_ERROR_SHIFT & 8192) != 0,
                            (ID << PCU_IRQ_POS_ERROR_SHIFT & 16384) != 0,
                            (ID << PCU_IRQ_POS_ERROR_SHIFT & 32768) != 0,
                            (ID << PCU_IRQ_POS_ERROR_SHIFT & 65536) != 0,
                            (ID << PCU_IRQ_POS_ERROR_SHIFT & 131072) != 0));
                default:
                    return new ExecutionException($"Error was {Status}");
            }
        }

        /// <summary>
        /// A head's group is written only when at least one of its flags is set, followed by that
        /// head's overflow register in hex.
        /// </summary>
        private string buildPositionErrorMessage(bool head0X, bool head0Y, bool head0Z, bool head0M, bool head1X,
            bool head1Y, bool head1Z, bool head1M)
        {
            var sb = new System.Text.StringBuilder();
            if (head0X || head0Y || head0Z || head0M)
            {
                sb.AppendFormat("Head0=[{0}{1}{2}{3}", head0X ? "X," : "", head0Y ? "Y," : "", head0Z ? "Z," : "", head0M ? "M," : "");
                // Drops the comma after the last axis letter; the guard above ensures at least one
                // letter was written before it.
                sb.Length--;
                sb.Append(']');
                sb.AppendFormat(" (Overflow=0x{0:X})", EngineSysOperations.Instance.GetOverflow(0));
            }

            if (head1X || head1Y || head1Z || head1M)
            {
                // The separator is written only when head 0 already produced a group.
                if (sb.Length > 0)
                {
                    sb.Append(", ");
                }
                sb.AppendFormat("Head1=[{0}{1}{2}{3}", head1X ? "X," : "", head1Y ? "Y," : "", head1Z ? "Z," : "", head1M ? "M," : "");
                sb.Length--;
                sb.Append(']');
                sb.AppendFormat(" (Overflow=0x{0:X})", EngineSysOperations.Instance.GetOverflow(1));
            }

            return $"Axes {sb} are outside the scanner's field";
        }

        /// <summary>
        /// errorValues and consecutiveErrors are indexed per axis: 0 to 2 for head 0 X, Y, Z and 3
        /// to 5 for head 1, so an index up to 5 is read when head 1 has Z set.
        /// </summary>
        private string buildScannerErrorMessage(Axes head0, Axes head1, uint[] errorValues, uint[] consecutiveErrors)
        {
            var builder = new System.Text.StringBuilder();
            if (head0 != Axes.None)
            {
                builder.AppendFormat("Head0=[" + (((head0 & Axes.X) != 0) ? "X," : "") + (((head0 & Axes.Y) != 0) ? "Y," : "") + (((head0 & Axes.Z) != 0) ? "Z," : ""));
                builder.Length--;
                builder.Append(']');
                if ((head0 & Axes.X) != 0)
                {
                    // Each listed axis adds its error value in hex and its consecutive-error
                    // count, e.g. " (X=[ErrorValue=0x1F, ConsecutiveErrors=3])".
                    builder.AppendFormat($" (X=[ErrorValue=0x{errorValues[0]:X}, ConsecutiveErrors={consecutiveErrors[0]}])");
                }
                if ((head0 & Axes.Y) != 0)
                {
                    builder.AppendFormat($" (Y=[ErrorValue=0x{errorValues[1]:X}, ConsecutiveErrors={consecutiveErrors[1]}])");
                }
                if ((head0 & Axes.Z) != 0)
                {
                    builder.AppendFormat($" (Z=[ErrorValue=0x{errorValues[2]:X}, ConsecutiveErrors={consecutiveErrors[2]}])");
                }
            }

            // Head 1 uses the same layout as head 0, with the array offsets shifted by three.
            if (head1 != Axes.None)
            {
                builder.AppendFormat("Head1=[" + (((head1 & Axes.X) != 0) ? "X," : "") + (((head1 & Axes.Y) != 0) ? "Y," : "") + (((head1 & Axes.Z) != 0) ? "Z," : ""));
                builder.Length--;
                builder.Append(']');
                if ((head1 & Axes.X) != 0)
                {
                    builder.AppendFormat($" (X=[ErrorValue=0x{errorValues[3]:X}, ConsecutiveErrors={consecutiveErrors[3]}])");
                }
                if ((head1 & Axes.Y) != 0)
                {
                    builder.AppendFormat($" (Y=[ErrorValue=0x{errorValues[4]:X}, ConsecutiveErrors={consecutiveErrors[4]}])");
                }
                if ((head1 & Axes.Z) != 0)
                {
                    builder.AppendFormat($" (Z=[ErrorValue=0x{errorValues[5]:X}, ConsecutiveErrors={consecutiveErrors[5]}])");
                }
            }

            return $"Scanner error for Axes {builder} occurred during scanner monitoring!";
        }

        /// <summary>
        /// Lists the timed-out axes the same way as the error message, but without per-axis values.
        /// </summary>
        private string buildScannerTimeoutMessage(Axes head0, Axes head1)
        {
            var builder = new System.Text.StringBuilder();
            if (head0 != Axes.None)
            {
                builder.AppendFormat("Head0=[" + (((head0 & Axes.X) != 0) ? "X," : "") + (((head0 & Axes.Y) != 0) ? "Y," : "") + (((head0 & Axes.Z) != 0) ? "Z," : ""));
                builder.Length--;
                builder.Append(']');
            }

            if (head1 != Axes.None)
            {
                builder.AppendFormat("Head1=[" + (((head1 & Axes.X) != 0) ? "X," : "") + (((head1 & Axes.Y) != 0) ? "Y," : "") + (((head1 & Axes.Z) != 0) ? "Z," : ""));
                builder.Length--;
                builder.Append(']');
            }

            return $"Scanner timeout for Axes {builder} occurred during scanner monitoring!";
        }
    }

    /// <summary>
    /// While the callback runs on the event thread, no further status is read, so a slow receiver
    /// delays the handling of later interrupts.
    /// </summary>
    public class FpgaEvents : IDisposable
    {
        private static readonly Logger _log = LogManager.GetCurrentClassLogger();
        private readonly Thread _eventThread;
        private readonly EventHandler<FpgaEventArgs> _callback;
        /// <summary>
        /// Volatile so the write in Dispose is seen by the event thread without locking; it is
        /// checked only between reads, so a read that is already blocked is not interrupted.
        /// </summary>
        private volatile bool _shouldStop;

        private void ThreadRun()
        {
            while (!_shouldStop)
            {
                // this call blocks until an event is received
                var raw = Controller.Instance.Engines.ReadFpgaStatus();
                // The low 32 bits hold the interrupt status; the high 32 bits are the payload,
                // which each case below decodes on its own.
                var status = (PcuIrqStatus)(raw & 0xFFFFFFFF);
                switch (status)
                {
                    case PcuIrqStatus.PCU_IRQ_PROGRESS:
                        _callback?.Invoke(this, new FpgaEventArgs
                        {
                            Status = status,
                            ID = (int)(((raw >> 32) & 0x7FFFFFF))
                        });
                        break;
                    case PcuIrqStatus.PCU_IRQ_ENGINE_DONE:
                        var fpgaResponse = (uint)(raw >> 32);
                        // Bit 25 of the payload marks a valid done ID; for example, 0x02000005 is
                        // valid and reports list 5, while 0x04000005 is not and logs ListID=5 with
                        // status 0x2 taken from bits 25 to 31.
                        if ((fpgaResponse & 0x02000000) == 0)
                        {
                            var doneStatus = (fpgaResponse & 0xFFFF_FFFF_FE00_0000) >> 25;
                            var listID = 0x01FFFFFF & fpgaResponse;
                            _log.Warn($"Could not read valid done id! For ListID={listID}, status=0x{doneStatus:X}");
                        }
                        else
                        {
                            // Only valid done events reach the callback; invalid ones are just
                            // logged, but the pending kick below is handled in both cases.
                            _callback?.Invoke(this, new FpgaEventArgs
                            {
                                Status = status,
                                ID = (((int)fpgaResponse) & 0x01FFFFFF)
                            });
                        }
                        // It is not possible to only conditionally handle the "kick context", when a list finishes.
                        // Setting QuadabitMissionReadContextActive should be set, only if QuadabitMissionLoadable is set.
                        // Therefore this must be called individually on all status bit sets that change QuadabitMissionLoadable. 
                        Controller.Instance.Engines.HandlePendingKick();
                        break;

                    default:
                        // Every other status, errors included, is forwarded with the whole upper
                        // word as ID, and the receiver uses IsError to decide whether to build an
                        // exception.
                        _callback?.Invoke(this, new FpgaEventArgs
                        {
                            Status = status,
                            ID = (int)(raw >> 32)
                        });
                        break;
                }
            }
        }

        /// <summary>
        /// A null callback is allowed: events are then read and dropped, while done events still
        /// trigger the pending-kick handling.
        /// </summary>
        public FpgaEvents(EventHandler<FpgaEventArgs> callback)
        {
            _callback = callback;
            // Started at raised priority so interrupts are drained promptly; the thread is a
            // background thread, so a read that no event ends does not keep the process alive.
            _eventThread = new Thread(ThreadRun)
            {
                Name = "FPGA Event Handler",
                Priority = ThreadPriority.AboveNormal,
                IsBackground = true
            };
            // The thread starts at once, so the callback can fire before the caller has stored the
            // returned object.
            _eventThread.Start();
        }

        #region Implementation of IDisposable
        /// <summary>
        /// Join waits at most a second for the blocking read to return, so Dispose also finishes
        /// when no further hardware event arrives.
        /// </summary>
        public void Dispose()
        {
            // Set before Join so the loop exits after its current read; if Join times out, the
            // thread still delivers the next event to the callback and only then stops.
            _shouldStop = true;
            _eventThread.Join(1000);
        }
        #endregion
    }
}
