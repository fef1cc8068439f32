/*
 * Entry point of a command-line tool that connects to a remote list-execution service over RPC,
 * uploads a series of command lists covering many command kinds, and executes them one after
 * another. Main parses the options, optionally raises console log levels, logs the product version
 * and build time, then calls Run, which hands off to the nested JIT singleton. JIT keeps one
 * static ClientAPI shared by all its helpers. forceJITCompilation creates that client, applies the
 * configuration, runs every list in a fixed order, calls ResetToDefaults and then runs a
 * sleep-only list before disposing the client. Remote errors are logged as warnings and otherwise
 * ignored.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using CommandLine;
using NLog;
using NLog.Config;
using OBNELIN.SPICE3.ClientLib;
using OBNELIN.SPICE3.Utils;
using OBNELIN.MsgPack.Rpc;

namespace OBNELIN.SPICE3.RTBJITHelper
{
    public class Program : IDisposable
    {

        /// <summary>
        /// Replaced in Main by the parsed options, or by a fresh instance when parsing fails; JIT
        /// reads the address and port from it.
        /// </summary>
        public static CmdLineOptions CmdLineOptions { get; private set; } = new CmdLineOptions();

        private static readonly Logger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Named logger for start, stop and per-list progress messages, separate from the class
        /// logger used for warnings and errors.
        /// </summary>
        private static readonly Logger infoToErrorLog = LogManager.GetLogger("OBNELIN.SPICE3.RTB.InfoToErrorLog");
        /// <summary>
        /// Written by a worker thread in Main and read only after that thread has been joined.
        /// </summary>
        private static string _productVersion = "";

        public static Program Instance { get; } = new Program();

        private Program()
        {
            // leave construction empty for C# beforefieldinit
            // i.e. this is to construct all fields only if & when needed
        }

        public void Init()
        {
            // code currently not needed for this applications
        }

        private void Run()
        {
            // All of the program's work happens in this call; exceptions that it lets through are
            // logged by Main.
            JIT.Instance.forceJITCompilation();
        }

        public void Dispose()
        {
            // code currently not needed for this applications
        }

        private static string getBuildDateTime()
        {
            // Formats the creation time of the calling assembly's file as a four-digit year, month
            // and day, followed by 24-hour hours, minutes and seconds, with literal '-', ' ' and
            // ':' separators.
            return File.GetCreationTime(Assembly.GetCallingAssembly().Location).ToString("yyyy'-'MM'-'dd' 'HH':'mm':'ss");
        }

        private string GetProductVersion()
        {
            // see this SO question: http://stackoverflow.com/questions/2999025/get-version-of-net-application
            var attribute = Attribute.GetCustomAttribute(
                Assembly.GetExecutingAssembly(),
                typeof(AssemblyInformationalVersionAttribute)
            ) as AssemblyInformationalVersionAttribute;

            // Without an informational version attribute, falls back to the assembly version,
            // which prints in dotted parts such as 1.2.0.0.
            if (attribute == null)
                return Assembly.GetExecutingAssembly().GetName().Version.ToString();

            return attribute.InformationalVersion;
        }

        private static void Main(string[] args)
        {
            try
            {
                // HelpWriter is null, so the parser prints nothing itself; on failure the usage
                // text is printed below through GetUsage instead.
                var parsed = new Parser(s => s.HelpWriter = null).ParseArguments<CmdLineOptions>(args);
                if (!(parsed is Parsed<CmdLineOptions> ok))
                {
                    // GetUsage needs the failed result so that it can list the parse errors.
                    CmdLineOptions.LastParserState = parsed;
                    Console.Error.WriteLine(CmdLineOptions.GetUsage());
                    log.Warn("Could not parse command-line args: {0}", String.Join(" ", args));
                    // Continues with a blank instance whose properties keep the C# defaults (null
                    // address, port 0), because the attribute defaults are applied only by the
                    // parser.
                    CmdLineOptions = new CmdLineOptions();
                }
                else CmdLineOptions = ok.Value;

                // Example: --veryverbose enables Trace through Fatal, and --verbose alone enables
                // Debug through Fatal; when both are given, the very verbose level wins.
                if (CmdLineOptions.VeryVerbose | CmdLineOptions.Verbose)
                {
                    var validator = new Regex("console", RegexOptions.Compiled);
                    // A rule qualifies when the name of its first target contains "console"
                    // (case-sensitive), so all other targets keep their configured levels.
                    foreach (var rule in LogManager.Configuration.LoggingRules.Where(x => validator.IsMatch(x.Targets[0].Name)))
                        rule.EnableLoggingForLevels(CmdLineOptions.VeryVerbose ? LogLevel.Trace : LogLevel.Debug, LogLevel.Fatal);
                    // Needed so that loggers which already exist pick up the changed rules.
                    LogManager.ReconfigExistingLoggers();
                }

                using (var p = Instance)
                {
                    // Reads the version attribute on another thread while Init runs; the Join
                    // below guarantees that _productVersion is set before it is logged.
                    var pv_thread = new Thread(() => _productVersion = p.GetProductVersion());
                    pv_thread.Start();
                    p.Init();
                    pv_thread.Join();
                    infoToErrorLog.Info("SP-ICE-3 RTBJITHelper starting: version {0} {1}", _productVersion, getBuildDateTime());

                    p.Run();
                }
            }
            catch (Exception e)
            {
                // Any exception not handled further down ends up here and is only logged; the
                // finally block still writes the termination message.
                log.Error(e, "SP-ICE-3 RTBJITHelper fatal exception: ");
            }
            finally
            {
                infoToErrorLog.Info("SP-ICE-3 RTBJITHelper terminated.");
            }
        }

        /// <summary>
        /// Builds, uploads and runs the command lists through the static client; every method
        /// depends on forceJITCompilation having assigned client first.
        /// </summary>
        internal class JIT
        {
            /// <summary>
            /// Assigned only by the using statement in forceJITCompilation and disposed when that
            /// block ends.
            /// </summary>
            internal static ClientAPI client = null;
            internal static int jitListID = 0;
            internal static AutoResetEvent jitListIdleOrListErrorEvent = new AutoResetEvent(false);
            /// <summary>
            /// List IDs on the remote side for each test list; log calls cast the int ID back to
            /// this enum so that its name is printed next to the number.
            /// </summary>
            private enum JITListID
            {
                Toggles = 990,
                Primitives = 991,
                Curves = 992,
                BitmapsStandard = 993,
                BitmapsLMWidth = 994,
                IntraListBranch = 995,
                InterListBranchCaller = 996,
                InterListBranchCallee = 997,
                Small1 = 998,
                Small2 = 999,
                Dashed = 1000
            };
            /// <summary>
            /// The same extent on all three axes; passed to the scanner configuration in
            /// runJITLists.
            /// </summary>
            private static Point3D fieldSize = new Point3D(499885.583524, 499885.583524, 499885.583524);

            private static Point2D start2D = new Point2D(0, 0);
            private static Point2D centre2D = new Point2D(24000, 24000);
            private static Point2D end2D = new Point2D(48000, 48000);
            private static Point3D start3D = new Point3D(0, 0, 0);
            private static Point3D centre3D = new Point3D(24000, 24000, 24000);
            private static Point3D end3D = new Point3D(48000, 48000, 48000);
            private static Point2D control1_2D = new Point2D(12000, 12000);
            private static Point3D control1_3D = new Point3D(12000, 12000, 12000);
            private static Point2D control2_2D = new Point2D(36000, 36000);
            private static Point3D control2_3D = new Point3D(36000, 36000, 36000);
            /// <summary>
            /// Shared curve parameters: pi/8 is 22.5 degrees and pi/16 is 11.25 degrees. 3 / 4.0 is
            /// floating-point division giving 0.75, whereas 3 / 4 would be the integer 0.
            /// </summary>
            private static double sweepAngle = Math.PI / 8;
            private static double rotationAngle = Math.PI / 16;
            private static double axisRatio = 3 / 4.0;
            /// <summary>
            /// Five per-pixel values used by every bitmap and point-and-shoot line; both arrays
            /// hold the same numbers in different types.
            /// </summary>
            private static UInt16[] pixelPowerValues = { 10, 20, 40, 80, 160 };
            private static double[] pixelExposureValues = { 10, 20, 40, 80, 160 };

            private JIT()
            {
                // leave construction empty for C# beforefieldinit
                // i.e. this is to construct all fields only if & when needed
            }

            public static JIT Instance { get; } = new JIT();

            /// <summary>
            /// Starts one uploaded list and waits for it to become idle. When secondID is given (a
            /// list called from listID), the first idle report is expected to name secondID and the
            /// second to name listID. A mismatched ID only logs a warning. RpcRemoteException is
            /// swallowed, and other exceptions propagate to forceJITCompilation.
            /// </summary>
            private void processJITCommandList(int listID, int? secondID = null)
            {
                infoToErrorLog.Info("Processing {0} ({1}).", (JITListID)listID, listID);
                try
                {
                    client.List.Execute(listID);
                    int? id;
                    if (secondID != null)
                    {
                        client.List.WaitForListIdle(out id, 2000);
                        if (id != secondID.Value) log.Warn("JIT-List {0} not idle within 2s.", (JITListID)secondID.Value);
                    }

                    client.List.WaitForListIdle(out id, 2000);
                    if (id != listID) log.Warn("JIT-List {0} not idle within 2s.", (JITListID)listID);
                }
                catch (RpcRemoteException e)
                {
                    log.Warn(e, "Ignoring error");
                }
            }

            /// <summary>
            /// Starts both lists before waiting, then expects the idle reports in start order,
            /// listID1 first; both IDs are checked only after both waits have returned.
            /// </summary>
            private void processTwoJITCommandLists(int listID1, int listID2)
            {
                infoToErrorLog.Info("Processing {0}  ({1}) and {2} ({3}).",
                    (JITListID)listID1, listID1, (JITListID)listID2, listID2);
                try
                {
                    client.List.Execute(listID1);
                    client.List.Execute(listID2);
                    int? id1;
                    client.List.WaitForListIdle(out id1, 2000);
                    int? id2;
                    client.List.WaitForListIdle(out id2, 2000);
                    if (id1 != listID1) log.Warn("JIT-List {0} not idle within 2s.", (JITListID)listID1);
                    if (id2 != listID2) log.Warn("JIT-List {0} not idle within 2s.", (JITListID)listID2);
                }
                catch (RpcRemoteException e)
                {
                    log.Warn(e, "Ignoring error.");
                }
            }

            private void transferJITCommandList(CommandList clientCommandList, int listID)
            {
                log.Debug("Transferring JIT-List {0} ({1}).", (JITListID)listID, listID);
                // Only uploads the list under listID; nothing runs until Execute is called with
                // that ID.
                client.List.Set(listID, clientCommandList, false);
            }

            /// <summary>
            /// Covers absolute and relative jumps and marks in 2D and 3D. Multiplying a point by -1
            /// gives the opposite offset, so end2D (48000, 48000) becomes (-48000, -48000). The
            /// sky-writing command is emitted once per call, so calling with false, true and then
            /// false exercises both modes and leaves it Off.
            /// </summary>
            private void appendForceJITPrimitives(ref CommandList cl, bool WithSkyWriting = false)
            {
                cl.AppendJumpAbs(start2D);
                cl.AppendJumpAbs(end2D);
                cl.AppendJumpAbs(start2D);
                cl.AppendJumpAbs(start3D);
                cl.AppendJumpAbs(end3D);
                cl.AppendJumpAbs(start3D);
                cl.AppendSkyWritingMode(WithSkyWriting ? SkyWritingMode.Angular : SkyWritingMode.Off);
                cl.AppendMarkAbs(end2D);
                cl.AppendMarkAbs(end3D);
                cl.AppendJumpRel(-1 * end2D);
                cl.AppendJumpRel(-1 * end3D);
                cl.AppendMarkRel(end2D);
                cl.AppendMarkRel(end3D);
                cl.AppendJumpAbs(start2D);
                cl.AppendJumpAbs(start3D);
                cl.AppendMarkRel(end2D);
                cl.AppendMarkRel(end3D);
                cl.AppendMarkRel(-1 * end2D);
                cl.AppendMarkRel(-1 * end3D);
            }

            private void appendForceJITDashed(ref CommandList cl)
            {
                cl.AppendJumpAbs(start2D);
                cl.AppendJumpAbs(end2D);
                cl.AppendJumpAbs(start2D);
                // A pattern of two 10000 values is set before dashing is enabled; the list then
                // enables dashing with different second arguments and ends with dashing disabled.
                cl.AppendDashedLinePattern(new List<double>() { 10000, 10000 });
                cl.AppendEnableDashedLine(true, 0);
                cl.AppendMarkAbs(end2D);
                cl.AppendJumpRel(-1 * end2D);
                cl.AppendEnableDashedLine(true, 0);
                cl.AppendMarkRel(end2D);
                cl.AppendJumpAbs(start2D);
                cl.AppendEnableDashedLine(true, 10);
                cl.AppendMarkRel(end2D);
                cl.AppendEnableDashedLine(false, 0);
                // Zero-length relative mark and jump after dashing has been switched off.
                cl.AppendMarkRel(0, 0);
                cl.AppendJumpRel(0, 0);
            }

            /// <summary>
            /// Emits each curve type in absolute and relative form, in 2D and 3D, each pair
            /// preceded by jumps back to start. The ellipse and elliptic-curve absolute and
            /// relative pairs run back to back, with no jump between them.
            /// </summary>
            private void appendForceJITCurves(ref CommandList cl, bool WithSkyWriting = false)
            {
                cl.AppendJumpAbs(start2D);
                cl.AppendJumpAbs(start3D);
                cl.AppendSkyWritingMode(WithSkyWriting ? SkyWritingMode.Angular : SkyWritingMode.Off);
                cl.AppendArcAbs(centre2D, sweepAngle);
                cl.AppendArcAbs(centre3D, sweepAngle);
                cl.AppendJumpAbs(start2D);
                cl.AppendJumpAbs(start3D);
                cl.AppendArcRel(centre2D, sweepAngle);
                cl.AppendArcRel(centre3D, sweepAngle);
                cl.AppendJumpAbs(start2D);
                cl.AppendJumpAbs(start3D);
                cl.AppendQuadraticBezierAbs(end2D, control1_2D);
                cl.AppendQuadraticBezierAbs(end3D, control1_3D);
                cl.AppendJumpAbs(start2D);
                cl.AppendJumpAbs(start3D);
                cl.AppendQuadraticBezierRel(end2D, control1_2D);
                cl.AppendQuadraticBezierRel(end3D, control1_3D);
                cl.AppendJumpAbs(start2D);
                cl.AppendJumpAbs(start3D);
                cl.AppendCubicBezierAbs(end2D, control1_2D, control2_2D);
                cl.AppendCubicBezierAbs(end3D, control1_3D, control2_3D);
                cl.AppendJumpAbs(start2D);
                cl.AppendJumpAbs(start3D);
                cl.AppendCubicBezierRel(end2D, control1_2D, control2_2D);
                cl.AppendCubicBezierRel(end3D, control1_3D, control2_3D);
                cl.AppendJumpAbs(start2D);
                cl.AppendJumpAbs(start3D);
                cl.AppendEllipseAbs(centre2D, sweepAngle, rotationAngle, axisRatio);
                cl.AppendEllipseAbs(centre3D, sweepAngle, rotationAngle, axisRatio);
                cl.AppendEllipseRel(centre2D, sweepAngle, rotationAngle, axisRatio);
                cl.AppendEllipseRel(centre3D, sweepAngle, rotationAngle, axisRatio);
                cl.AppendJumpAbs(start2D);
                cl.AppendJumpAbs(start3D);
                cl.AppendEllipticCurveAbs(centre2D, sweepAngle, rotationAngle, axisRatio);
                cl.AppendEllipticCurveAbs(centre3D, sweepAngle, rotationAngle, axisRatio);
                cl.AppendEllipticCurveRel(centre2D, sweepAngle, rotationAngle, axisRatio);
                cl.AppendEllipticCurveRel(centre3D, sweepAngle, rotationAngle, axisRatio);
            }

            private void appendForceJITBitmaps(ref CommandList cl)
            {
                // runJITLists uploads this same set twice: once under the starting hot power
                // target, and once with SyncLMWidthToFrequency added.
                cl.AppendBitmapLineAbs(start2D, end2D, pixelPowerValues);
                cl.AppendBitmapLineAbs(start3D, end3D, pixelPowerValues);
                cl.AppendBitmapLineRel(start2D, end2D, pixelPowerValues);
                cl.AppendBitmapLineRel(start3D, end3D, pixelPowerValues);

                cl.AppendPointAndShootLineAbs(start2D, end2D, pixelExposureValues, pixelPowerValues);
                cl.AppendPointAndShootLineAbs(start3D, end3D, pixelExposureValues, pixelPowerValues);
                cl.AppendPointAndShootLineRel(start2D, end2D, pixelExposureValues, pixelPowerValues);
                cl.AppendPointAndShootLineRel(start3D, end3D, pixelExposureValues, pixelPowerValues);
            }

            private void appendForceJITIntraListBranch(ref CommandList cl)
            {
                cl.AppendJumpAbs(start2D);
                cl.AppendMarkRel(end2D);
                // Branches to the label appended below; the two strings must match exactly.
                cl.AppendBranchToLabel("target");
                cl.AppendMarkRel(end2D);

                cl.AppendMarkRel(end2D);
                cl.AppendLabel("target");
                cl.AppendJumpAbs(start2D);
                cl.AppendMarkRel(end2D);
            }

            private void appendForceJITInterListBranchCallee(ref CommandList cl)
            {
                cl.AppendJumpAbs(start2D);
                cl.AppendMarkRel(end2D);
                cl.AppendJumpAbs(start2D);
                cl.AppendMarkRel(end2D);
            }

            private void appendForceJITInterListBranchCaller(ref CommandList cl, int calleeListID)
            {
                cl.AppendJumpAbs(start2D);
                cl.AppendMarkRel(end2D);
                // Refers to the callee by ID, so the callee list has to be uploaded before this
                // caller is executed.
                cl.AppendCallList(calleeListID);
                cl.AppendJumpAbs(start2D);
                cl.AppendMarkRel(end2D);
            }

            private void appendForceJITSmall1(ref CommandList cl)
            {
                // Sets its own speeds, delays and power before a single jump and mark from -25000
                // to 25000 along x; it is run back to back with Small2.
                cl.AppendMarkSpeed(3);
                cl.AppendJumpSpeed(9);
                cl.AppendJumpDelay(800);
                cl.AppendMarkDelay(800);
                cl.AppendPolyDelay(300);
                cl.AppendLaserOnDelay(0);
                cl.AppendLaserOffDelay(350);
                cl.AppendLmFrequency(3e-2);
                cl.AppendLmWidth(3.3333);
                cl.AppendPower(6425);
                cl.AppendJumpAbs(-25000, 0, 0);
                cl.AppendMarkAbs( 25000, 0, 0);
            }
            private void appendForceJITSmall2(ref CommandList cl)
            {
                cl.AppendJumpSpeed(10);
                cl.AppendJumpAbs(0, 0, 0);
            }

            /// <summary>
            /// Sets motion, delay, laser and sky-writing parameters; it is appended only to the
            /// Toggles list, which is the first list run.
            /// </summary>
            private void appendForceJITPreamble(ref CommandList cl)
            {
                cl.AppendMarkSpeed(1);
                cl.AppendJumpSpeed(10);
                cl.AppendJumpDelay(500);
                cl.AppendPolyDelay(300);
                cl.AppendMarkDelay(300);
                cl.AppendLaserOnDelay(50);
                cl.AppendLaserOffDelay(150);
                cl.AppendLmFrequency(3e-2);
                cl.AppendLmWidth(3.3333);
                cl.AppendPower(6425);
                cl.AppendSkyWritingMinCoH(45d * Math.PI / 180);     // 45 Degree as rad
            }

            /// <summary>
            /// Each feature is switched on and then off, so the list ends with all of them
            /// disabled.
            /// </summary>
            private void appendForceJITToggles(ref CommandList cl)
            {
                cl.AppendEnableDashedLine(false, -1);
                cl.AppendEnablePowerCalibration(true);
                cl.AppendEnablePowerCalibration(false);
                cl.AppendEnablePowerCorrection(true);
                cl.AppendEnablePowerCorrection(false);
                cl.AppendEnableVelocityCorrection(true);
                cl.AppendEnableVelocityCorrection(false);
                cl.AppendEnableWobble(true);
                cl.AppendEnableWobble(false);
                cl.AppendArmLaser(true);
                cl.AppendArmLaser(false);
            }

            /// <summary>
            /// Configures the scanner and the laser, then uploads and runs each list in turn. One
            /// CommandList object is reused and cleared before each new list is built.
            /// </summary>
            private void runJITLists()
            {
                var config = new ScannerConfig()
                {
                    HeadFormat = ScanHeadFormat.RL3_Single3D,
                    FieldSize = fieldSize,
                    Heads =
                    {
                        [0] = { Axes = { [0] = { AccelerationTime = 0, TrackingError = 700 },
                                         [1] = { AccelerationTime = 0, TrackingError = 700 },
                                         [2] = { AccelerationTime = 0, TrackingError = 700 } } }
                    }
                };
                // Sets up a single 3D head whose three axes all get zero acceleration time and a
                // tracking error of 700.
                client.Scanner.SetConfig(config);

                var laserConfig = new LaserConfig()
                {
                    PowerScale = 1.0,
                    HotPowerTarget = PowerTarget.PowerControlSecondary,
                    GateHold = 10,
                    GateSetup = 5
                };
                client.Laser.SetConfig(laserConfig);

                CommandList commandList = new CommandList();

                appendForceJITPreamble(ref commandList);
                appendForceJITToggles(ref commandList);
                int listID = (int)JITListID.Toggles;
                transferJITCommandList(commandList, listID);
                processJITCommandList(listID);

                commandList.Clear();
                appendForceJITPrimitives(ref commandList, false);
                appendForceJITPrimitives(ref commandList, true);
                appendForceJITPrimitives(ref commandList, false);
                listID = (int)JITListID.Primitives;
                transferJITCommandList(commandList, listID);
                processJITCommandList(listID);

                commandList.Clear();
                appendForceJITCurves(ref commandList, false);
                appendForceJITCurves(ref commandList, true);
                appendForceJITCurves(ref commandList, false);
                listID = (int)JITListID.Curves;
                transferJITCommandList(commandList, listID);
                processJITCommandList(listID);

                commandList.Clear();
                appendForceJITBitmaps(ref commandList);
                listID = (int)JITListID.BitmapsStandard;
                transferJITCommandList(commandList, listID);
                processJITCommandList(listID);

                // Reads the current laser config so that only HotPowerTarget changes; the original
                // value is restored after the Dashed and BitmapsLMWidth lists. If an exception
                // escapes in between, the restore is skipped, and only the finally block in
                // forceJITCompilation runs.
                laserConfig = client.Laser.GetConfig();
                var originalHotPowerTarget = laserConfig.HotPowerTarget;
                laserConfig.HotPowerTarget = PowerTarget.PowerControlSecondary | PowerTarget.SyncLMWidthToFrequency;
                client.Laser.SetConfig(laserConfig);

                commandList.Clear();
                appendForceJITDashed(ref commandList);
                listID = (int)JITListID.Dashed;
                transferJITCommandList(commandList, listID);
                processJITCommandList(listID);

                commandList.Clear();
                appendForceJITBitmaps(ref commandList);
                listID = (int)JITListID.BitmapsLMWidth;
                transferJITCommandList(commandList, listID);
                processJITCommandList(listID);

                laserConfig = client.Laser.GetConfig();
                laserConfig.HotPowerTarget = originalHotPowerTarget;
                client.Laser.SetConfig(laserConfig);

                commandList.Clear();
                appendForceJITIntraListBranch(ref commandList);
                listID = (int)JITListID.IntraListBranch;
                transferJITCommandList(commandList, listID);
                processJITCommandList(listID);

                commandList.Clear();
                appendForceJITInterListBranchCallee(ref commandList);
                int calleeListID = (int)JITListID.InterListBranchCallee;
                // The callee is only uploaded and is not executed on its own; it runs through the
                // caller's call command.
                transferJITCommandList(commandList, calleeListID);

                commandList.Clear();
                appendForceJITInterListBranchCaller(ref commandList, calleeListID);
                int callerListID = (int)JITListID.InterListBranchCaller;
                transferJITCommandList(commandList, callerListID);
                // Passing the callee ID makes processJITCommandList expect the callee's idle
                // report before the caller's.
                processJITCommandList(callerListID, calleeListID);

                commandList.Clear();
                appendForceJITSmall1(ref commandList);
                int small1ListID = (int)JITListID.Small1;
                transferJITCommandList(commandList, small1ListID);

                commandList.Clear();
                appendForceJITSmall2(ref commandList);
                int small2ListID = (int)JITListID.Small2;
                transferJITCommandList(commandList, small2ListID);
                // Small1 and Small2 are both uploaded first, then started together.
                processTwoJITCommandLists(small1ListID, small2ListID);
            }

            // forces a "Done" event to sample any remaining input points
            // via the empty list in case "Done" was not received yet (race condition)
            private void runEmptyList()
            {
                // An ID outside the JITListID range of 990 to 1000.
                int listID = 9999;
                infoToErrorLog.Info("Run empty list to force done event.");
                // Each step has its own try, so a remote error in one step still lets the done
                // wait and the Delete run.
                try
                {
                    var cl = new CommandList();
                    cl.AppendSleep(30000);
                    client.List.Set(listID, cl, false);
                    client.List.Execute(listID);
                    int? id;
                    client.List.WaitForListIdle(out id, 2000);
                    if (id != listID) log.Warn("Empty list not idle within 2s.");
                }
                catch (RpcRemoteException e)
                {
                    log.Warn(e, "Ignoring error");
                }
                try
                {
                    int? id;
                    client.List.WaitForListDone(out id, 2000);
                    if (id != listID) log.Warn("Empty list not done within 2s.");
                }
                catch (RpcRemoteException e)
                {
                    log.Warn(e, "Ignoring error");
                }
                try
                {
                    // Removes the temporary list after both waits.
                    client.List.Delete(listID, false);
                }
                catch (RpcRemoteException e)
                {
                    log.Warn(e, "Ignoring error");
                }
            }

            public void forceJITCompilation()
            {
                // The static client is valid only inside this block, and every JIT helper uses it.
                using (client = new ClientAPI(CmdLineOptions.IPAddress, CmdLineOptions.PortNumber))
                {
                    try
                    {
                        runJITLists();
                        // Pause after the last list before the reset in the finally block.
                        Thread.Sleep(2000);
                    }
                    catch (Exception e)
                    {
                        log.Warn(e, "Ignoring error");
                    }
                    finally
                    {
                        // The timeout is raised before ResetToDefaults and stays raised for
                        // runEmptyList.
                        client.Timeout = 30000;
                        client.System.ResetToDefaults();
                    }
                    // Runs after the reset and outside the try, so any exception other than
                    // RpcRemoteException that it raises reaches Main's handler.
                    runEmptyList();
                }
            }
        }
    }
}
