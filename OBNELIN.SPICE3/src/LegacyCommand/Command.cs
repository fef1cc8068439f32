using OBNELIN.SPICE3.Utils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace OBNELIN.SPICE3.LegacyCommand
{
    /// <summary>
    /// Defines an individual command as part of a more complex <see cref="CommandList"/>.
    /// </summary>
    [Serializable]
    internal class Command : IDisposable, IClearable, IEquatable<Command>
    {
        /// <summary>Command code.</summary>
        public CommandCode CmdCode { get; set; }

        // Counters and values
        /// <summary>The <see cref="double"/> value for argument 0.</summary>
        public double D0;
        /// <summary>The <see cref="double"/> value for argument 1.</summary>
        public double D1;
        /// <summary>The <see cref="double"/> value for argument 2.</summary>
        public double D2;
        /// <summary>The <see cref="double"/> value for argument 3.</summary>
        public double D3;
        /// <summary>The <see cref="double"/> value for argument 4.</summary>
        public double D4;
        /// <summary>The <see cref="double"/> value for argument 5.</summary>
        public double D5;
        /// <summary>The <see cref="double"/> value for argument 6.</summary>
        public double D6;
        /// <summary>The <see cref="double"/> value for argument 7.</summary>
        public double D7;
        /// <summary>The <see cref="double"/> value for argument 8.</summary>
        public double D8;
        /// <summary>The <see cref="long"/> value for argument 0.</summary>
        public Int64 I0;
        /// <summary>The <see cref="long"/> value for argument 1.</summary>
        public Int64 I1;
        /// <summary>The <see cref="long"/> value for argument 2.</summary>
        public Int64 I2;
        /// <summary>The <see cref="long"/> value for argument 3.</summary>
        public Int64 I3;
        /// <summary>The <see cref="long"/> value for argument 4.</summary>
        public Int64 I4;
        /// <summary>The <see cref="long"/> value for argument 5.</summary>
        public Int64 I5;

        // Private references
        BitmapCommand _bmc;
        /// <summary>
        /// Only one of these extras is meant to be set at a time; the Is* checks and ByteCount test
        /// them in a fixed order, so a second extra would be ignored there.
        /// </summary>
        Transform3D _transform;
        double[] _onOffPattern;
        byte[] _spMessage;
        byte[] _spGoodResponse;
        Point3DInt[] _bitPositions;

        /// <summary>Number of Integer arguments present in this command.</summary>
        public int IIndex { get; private set; }
        /// <summary>Number of Double arguments present in this command.</summary>
        public int DIndex { get; private set; }
        /// <summary>Indicates whether this is a Point and Shoot command.</summary>
        public bool IsPointAndShootCommand { get { return IsBitmapCommand && ((int)CmdCode >= (int)CommandCode.MARK_PAS); } }
        /// <summary>Indicates whether this is a Bitmap command.</summary>
        public bool IsBitmapCommand { get { return _bmc != null; } }
        /// <summary>Indicates whether this is a Transformation command.</summary>
        public bool IsTransformation { get { return _transform != null; } }
        /// <summary>Indicates whether this is a Dashed Line command.</summary>
        public bool IsOnOffPattern { get { return _onOffPattern != null; } }
        /// <summary>Indicates whether this is a Branch command.</summary>
        public bool IsBranchCommand { get { return (int)CmdCode > (int)CommandCode.START_OF_FLOW_CTRL_COMMANDS; } }
        /// <summary>Indicates whether this is a Vector command.</summary>
        public bool IsVectorCommand { get { return ((int)CmdCode > (int)CommandCode.START_OF_VECTOR_COMMANDS) && ((int)CmdCode < (int)CommandCode.START_OF_PROCVAR_COMMANDS); } }
        /// <summary>Indicates whether this is a Mark command.</summary>
        public bool IsMarkCommand { get { return ((int)CmdCode > (int)CommandCode.START_OF_MARK_COMMANDS) && ((int)CmdCode < (int)CommandCode.END_OF_MARK_COMMANDS); } }
        /// <summary>Indicates whether this is a Curve command.</summary>
        public bool IsCurveCommand { get { return ((int)CmdCode > (int)CommandCode.START_OF_MARK_ARC_COMMANDS) && ((int)CmdCode < (int)CommandCode.END_OF_MARK_BEZIER_COMMANDS); } }
        /// <summary>Indicates whether this is an Image sample transfer command.</summary>
        public bool IsImgCommand { get { return ((int)CmdCode > (int)CommandCode.START_OF_MARK_BMP_COMMANDS) && ((int)CmdCode < (int)CommandCode.END_OF_MARK_PAS_COMMANDS); } }
        /// <summary>Indicates whether this is a Jump command.</summary>
        public bool IsJumpCommand { get { return ((int)CmdCode > (int)CommandCode.START_OF_JUMP_COMMANDS) && ((int)CmdCode < (int)CommandCode.END_OF_JUMP_COMMANDS); } }
        /// <summary>Indicates whether this is a Serial Port command.</summary>
        public bool IsSerialPortCommand { get { return ((int)CmdCode > (int)CommandCode.START_OF_SERIAL_PORT_COMMANDS) && ((int)CmdCode < (int)CommandCode.END_OF_SERIAL_PORT_COMMANDS); } }

        //
        // Vector command parameter checks
        //

        /// <summary>Indicates whether this is a 3D comand (contains Z).</summary>
        public bool Is3DCommand { get { return IsVectorCommand && (CmdCode & CommandCode.BOOLEAN_SET) == CommandCode.BOOLEAN_SET; } }
        /// <summary>Indicates whether this is a Relative coordinates command (contains X,Y,Z).</summary>
        public bool IsRelCommand { get { return IsVectorCommand && (CmdCode & CommandCode.INCR_COUNTER) == CommandCode.INCR_COUNTER; } }

        //
        // Internal microvector system commands
        //
        /// <summary>Indicates whether this is a Microvector command.</summary>
        public bool IsMicroVectorCommand { get { return ((CmdCode & CommandCode.INTERNAL_ADD_MICROVECTORS_CMD) == CommandCode.INTERNAL_ADD_MICROVECTORS_CMD); } }

        // More complex commands
        /// <summary>Bitmap command reference.</summary>
        public BitmapCommand BitmapCmd
        {
            // The extra getters throw when their field is null, so check the matching Is* property
            // first; the setters accept null and so turn the command back into a plain one.
            get { if (_bmc != null) return _bmc; else throw new NotSupportedException("This is not a Bitmap command."); }
            set { _bmc = value; }
        }
        /// <summary>Point and Shoot command reference.</summary>
        public PointAndShootCommand PaSCmd
        {
            // The cast fails with InvalidCastException when the stored bitmap is a plain
            // BitmapCommand rather than a PointAndShootCommand.
            get { if (_bmc != null) return (PointAndShootCommand)_bmc; else throw new NotSupportedException("This is not a Point and Shoot command."); }
            set { _bmc = value; }
        }
        /// <summary>Transformation command reference.</summary>
        public Transform3D TransformCmd
        {
            get { if (_transform != null) return _transform; else throw new NotSupportedException("This is not a Transformation command."); }
            set { _transform = value; }
        }
        /// <summary>Dashed Line command reference.</summary>
        public double[] OnOffPattern
        {
            get { if (_onOffPattern != null) return _onOffPattern; else throw new NotSupportedException("This is not a  Dashed Line command."); }
            set { _onOffPattern = value; }
        }
        /// <summary>Byte-stream for the message.</summary>
        public byte[] SPMessage
        {
            get
            {
                if (_spMessage != null)
                    return _spMessage;
                else
                    throw new NotSupportedException("This is not a Serial Port command.");
            }
            set { _spMessage = value; }
        }
        /// <summary>Byte-stream for the good response.</summary>
        public byte[] SPGoodResponse
        {
            get
            {
                if (_spGoodResponse != null)
                    return _spGoodResponse;
                else
                    throw new NotSupportedException("This is not a Serial Port command.");
            }
            set { _spGoodResponse = value; }
        }
        /// <summary>Microvector bit positions.</summary>
        public Point3DInt[] BitPositions
        {
            get
            {
                if (_bitPositions != null)
                    return _bitPositions;
                else
                    throw new NotSupportedException("Wrong command.");
            }
            set { _bitPositions = value; }
        }

        /// <summary>How many bytes the command expects from the communication ringbuffer (IPC).</summary>
        public Int32 ByteCount
        {
            get
            {
                Int32 byteCount = 0;
                // Example: a transformation command with 2 integers and 1 double needs 12 + 96 +
                // 16 + 8 = 132 bytes.
                byteCount += 3 * sizeof(Int32); // Command Code, I-Index, D-Index

                // Only the first matching extra is counted. A serial port command is recognised by
                // its code range, so a null message throws here.
                if(IsBitmapCommand)
                {
                    // Add individual power values
                    byteCount += (_bmc.PowerCount * sizeof(Int16));
                    // Add individual exposure times
                    if(IsPointAndShootCommand)
                        byteCount += (PaSCmd.ExposureTimeCount * sizeof(Double));
                }

                else if (IsTransformation)
                {
                    // Transformation matrix and offset
                    byteCount += 12 * sizeof(Double);
                }

                else if (IsOnOffPattern)
                {
                    // Each dash entry is sent as a full double.
                    byteCount += _onOffPattern.Length * sizeof(Double);
                }

                else if (IsSerialPortCommand)
                {
                    // Send the message
                    byteCount += _spMessage.Length;
                    // Send expected good reply
                    if (_spGoodResponse != null)
                        byteCount += _spGoodResponse.Length;
                }

                else if (IsMicroVectorCommand)
                {
                    // Bit Positions
                    byteCount += 4 * _bitPositions.Length * sizeof(Int32);
                    // Bit Duration
                    byteCount += sizeof(Int32);
                }

                // I/O Command System
                byteCount += IIndex * sizeof(Int64);
                // Only the IIndex and DIndex slots in use are counted, not all fifteen fields.
                byteCount += DIndex * sizeof(Double);

                return byteCount;
            }
        }

        #region CONSTRUCTORS
        //
        // CONSTRUCTORS (Boost style)
        //
        /// <summary>Empty command.</summary>
        public Command() { Init(CommandCode.NOOP); }
        /// <summary>Command wrapper/Command w/o arguments.</summary>
        public Command(CommandCodeAcronym c) { Init((CommandCode)c); }
        /// <summary>Command w/o arguments.</summary>
        public Command(CommandCode c) { Init(c); }

        /// <summary>
        /// Init resets both counters first, so the Add calls below refill the slots in the same
        /// order. The extras are copied by reference, so both commands share the same arrays and
        /// objects.
        /// </summary>
        public void CloneFrom(Command other)
        {
            Init(other.CmdCode);

            for (int i = 0; i < other.IIndex; i++)
            {
                Int64 tmpInteger;
                other.Get(i, out tmpInteger);
                this.Add(tmpInteger);
            }

            for (int i = 0; i < other.DIndex; i++)
            {
                Double tmpDouble;
                other.Get(i, out tmpDouble);
                this.Add(tmpDouble);
            }

            this._bmc = other._bmc;
            this._transform = other._transform;
            this._onOffPattern = other._onOffPattern;
            this._spMessage = other._spMessage;
            this._spGoodResponse = other._spGoodResponse;
            this._bitPositions = other._bitPositions;
        }

        /// <summary>Copy constructor.</summary>
        public Command(Command other) { CloneFrom(other); }
        /// <summary>Bitmap command wrapper.</summary>
        public Command(CommandCodeAcronym c, BitmapCommand bmc) { Init((CommandCode)c, bmc); }
        /// <summary>Bitmap command.</summary>
        public Command(CommandCode c, BitmapCommand bmc) { Init(c, bmc); }
        /// <summary>Transformation command wrapper.</summary>
        public Command(CommandCodeAcronym c, Transform3D t3d) { Init((CommandCode)c, t3d); }
        /// <summary>Transformation command.</summary>
        public Command(CommandCode c, Transform3D t3d) { Init(c, t3d); }
        /// <summary>Dashed Line command.</summary>
        public Command(CommandCode c, double[] onOffPattern) { Init(c, onOffPattern); }
        /// <summary>Dashed Line command wrapper.</summary>
        public Command(CommandCodeAcronym c, double[] onOffPattern) { Init((CommandCode)c, onOffPattern); }
        /// <summary>Serial Port command wrapper.</summary>
        public Command(CommandCodeAcronym c, byte[] spMessage) { Init((CommandCode)c, spMessage); }
        /// <summary>Serial Port command w/ good response message wrapper.</summary>
        public Command(CommandCodeAcronym c, byte[] spMessage, byte[] spGoodResponse) { Init((CommandCode)c, spMessage, spGoodResponse); }
        /// <summary>Microvector commands constructor wrapper.</summary>
        public Command(CommandCodeAcronym c, Point3DInt[] bitPositions) { Init((CommandCode)c, bitPositions); }
        #endregion CONSTRUCTORS

        #region INITIALIZATOR METHODS
        //
        // INITIALIZATOR METHODS
        //
        void init(CommandCode c, BitmapCommand bmc, Transform3D t3d, double[] onOfPattern,
            byte[] spMessage, byte[] spGoodResponse, Point3DInt[] bitPositions)
        {
            this.CmdCode = c;
            this.IIndex = this.DIndex = 0;
            this._bmc = bmc;
            this._transform = t3d;
            this._onOffPattern = onOfPattern;
            this._spMessage = spMessage;
            this._spGoodResponse = spGoodResponse;
            this._bitPositions = bitPositions;
        }

        /// <summary>Empty command.</summary>
        public void Init(CommandCode c) { init(c, null, null, null, null, null, null); }
        /// <summary>Bitmap command constructor.</summary>
        public void Init(CommandCode c, BitmapCommand bmc) { init(c, bmc, null, null, null, null, null); }
        /// <summary>Transformation command constructor.</summary>
        public void Init(CommandCode c, Transform3D t3d) { init(c, null, t3d, null, null, null, null); }
        /// <summary>Dashed Line command constructor.</summary>
        public void Init(CommandCode c, double[] onOfPattern) { init(c, null, null, onOfPattern, null, null, null); }
        /// <summary>Serial Port command constructor.</summary>
        public void Init(CommandCode c, byte[] spMessage) { init(c, null, null, null, spMessage, null, null); }
        /// <summary>Serial Port command w/ expected good reply constructor.</summary>
        public void Init(CommandCode c, byte[] spMessage, byte[] spGoodResponse) { init(c, null, null, null, spMessage, spGoodResponse, null); }
        /// <summary>Microvector commands constructor.</summary>
        public void Init(CommandCode c, Point3DInt[] bitPositions) { init(c, null, null, null, null, null, bitPositions); }
        /// <summary>Clears command contents.</summary>
        public void Clear() { Init(CommandCode.NOOP); }
        #endregion INITIALIZATOR METHODS

        #region GETTERS & SETTERS
        //
        // GETTERS & SETTERS
        //
        public void Add(double val)
        {
            // DIndex is both the count and the next free slot. A tenth double throws and leaves
            // the count unchanged.
            switch (DIndex)
            {
                case 0: D0 = val; break;
                case 1: D1 = val; break;
                case 2: D2 = val; break;
                case 3: D3 = val; break;
                case 4: D4 = val; break;
                case 5: D5 = val; break;
                case 6: D6 = val; break;
                case 7: D7 = val; break;
                case 8: D8 = val; break;
                default: throw new IndexOutOfRangeException();
            }
            DIndex++;
        }
        public void Add(Int64 val)
        {
            // There are six integer slots; a seventh Add throws IndexOutOfRangeException.
            switch (IIndex)
            {
                case 0: I0 = val; break;
                case 1: I1 = val; break;
                case 2: I2 = val; break;
                case 3: I3 = val; break;
                case 4: I4 = val; break;
                case 5: I5 = val; break;
                default: throw new IndexOutOfRangeException();
            }
            IIndex++;
        }
        // D
        public void Get(int index, out double val)
        {
            // The index is checked against the fixed slots only, not against DIndex, so slots that
            // were never added read as stale or zero values.
            switch (index)
            {
                case 0: val = D0; break;
                case 1: val = D1; break;
                case 2: val = D2; break;
                case 3: val = D3; break;
                case 4: val = D4; break;
                case 5: val = D5; break;
                case 6: val = D6; break;
                case 7: val = D7; break;
                case 8: val = D8; break;
                default: throw new IndexOutOfRangeException();
            }
        }
        // I
        public void Get(int index, out Int64 val)
        {
            switch (index)
            {
                case 0: val = I0; break;
                case 1: val = I1; break;
                case 2: val = I2; break;
                case 3: val = I3; break;
                case 4: val = I4; break;
                case 5: val = I5; break;
                default: throw new IndexOutOfRangeException();
            }
        }
        #endregion GETTERS & SETTERS

        #region SERIALIZATION
        /// <summary>Serializes the object with pretty formatting.</summary>
        public override string ToString()
        {
            var str = new StringBuilder();
            // An unknown code is cast to the acronym enum and prints as its number. This text is
            // the format FromString reads back.
            str.AppendFormat("{{ {0}", ((CommandCodeAcronym)CmdCode).ToString());

            // Print all double values
            if (DIndex > 0)
            {
                str.Append(", D[");
                for (int i = 0; i < DIndex; i++)
                {
                    str.Append(' ');
                    double tmpDouble;
                    Get(i, out tmpDouble);
                    // The invariant culture keeps '.' as the decimal point so the output
                    // round-trips through FromString on any locale.
                    str.AppendFormat(CultureInfo.InvariantCulture, "{0}", tmpDouble);
                }
                str.Append(" ]");
            }

            // Print all intenger values
            if (IIndex > 0)
            {
                str.Append(", I[");
                for (int i = 0; i < IIndex; i++)
                {
                    str.Append(' ');
                    Int64 tmpInteger;
                    Get(i, out tmpInteger);
                    str.AppendFormat(CultureInfo.InvariantCulture, "{0}", tmpInteger);
                }
                str.Append(" ]");
            }

            // Print extra bitmap parameters
            if (_bmc != null)
            {
                str.AppendFormat(", BmpCmd[ {0} ]", _bmc.ToString());
            }

            // Print extra transformation parameters
            if (_transform != null)
            {
                str.AppendFormat(", TransformCmd[ {0} ]", _transform.ToString());
            }

            // Print custom on/off pattern
            if(_onOffPattern != null)
            {
                str.Append(", OnOffPattern[");
                foreach(var val in _onOffPattern)
                {
                    // Dash values are printed in full with the invariant culture so they
                    // round-trip through FromString.
                    str.AppendFormat(CultureInfo.InvariantCulture, "{0} ", val);
                }
                str.Append("]");
            }

            // Print serial port message
            if(_spMessage != null)
            {
                // BitConverter gives "0A-FF"; with spaces instead of dashes it matches the hex
                // tokens that parseValues reads with byte.Parse.
                str.AppendFormat(", SPMessage[ {0} ]", BitConverter.ToString(_spMessage).Replace("-", " "));
            }
            // Print serial port good response
            if(_spGoodResponse != null)
            {
                str.AppendFormat(", SPGoodResponse[ {0} ]", BitConverter.ToString(_spGoodResponse).Replace("-", " "));
            }
            // Print individual bit/piont positions
            if (_bitPositions != null)
            {
                str.Append(", BitPositions[");
                foreach(var pos in _bitPositions)
                {
                    str.AppendFormat(" ( {0} )", pos);
                }
                str.Append("]");
            }

            str.Append(" }");
            return str.ToString();
        }

        /// <summary>
        /// Accepts the ToString form, e.g. "{ NAME, D[ 1.5 2 ], I[ 3 ] }". Optional square brackets
        /// just inside the braces are allowed.
        /// </summary>
        public static Command FromString(string commandText)
        {
            commandText = commandText.Trim();

            // This rejects text that has no braces at all. Text that passes here but fails the
            // regex yields empty groups, so it becomes NOOP.
            if (commandText.Length < 3 || !commandText.StartsWith("{") || !commandText.EndsWith("}"))
                throw new FormatException(string.Format("Format of command string is not valid: {0}", commandText));

            // Analyze command format and understand: NAME, PARAM[,PARAM]

            var cmdTemplate = @"^\{\s*\[?\s*(?<Command>[A-Za-z0-9]+)(?<Param>(\s*,\s*[A-Za-z]+\s*\[[^\]]*\])+)?\s*\]?\s*\}$";

            Regex cmdRegex = new Regex(cmdTemplate);
            var cmdMatch = cmdRegex.Match(commandText);

            var paramRegex = new Regex("(?<Param>[A-Za-z]+\\s*\\[[^\\]]*\\])");
            var paramMatches = paramRegex.Matches(cmdMatch.Groups["Param"].Value.ToString());

            CommandCodeAcronym acronym;
            CommandCode code;
            Command rtnCmd;
            bool isValid;
            // The acronym name is tried before the full code name. If neither parses, isValid is
            // false, and the obsolete-name conversion below gets the raw name.
            if (isValid = Enum.TryParse<CommandCodeAcronym>(cmdMatch.Groups["Command"].Value, out acronym))
                rtnCmd = new Command(acronym);
            else if(isValid = Enum.TryParse<CommandCode>(cmdMatch.Groups["Command"].Value, out code))
                rtnCmd = new Command(code);
            else
                rtnCmd = new Command(CommandCode.NOOP);

            // Any failure in a parameter block, including a seventh integer or an unknown type, is
            // rethrown as a FormatException.
            try
            {
                foreach (var p in paramMatches)
                    parseValues(p.ToString(), rtnCmd);
            }
            catch (Exception ex)
            {
                throw new FormatException("Unable to parse parameters!", ex);
            }

            // Conver commands from older BitCntrl SW
            if (!isValid)
                rtnCmd = CommandValidator.ConvertObsoleteCommand(cmdMatch.Groups["Command"].Value, rtnCmd);

            // Try new style validation
            CommandValidator.TryConvertAndValidate(rtnCmd);

            return rtnCmd;
        }

        static void parseValues(string values, Command c)
        {
            var valExtractor = new Regex(@"^(?<Type>[A-Za-z]+)\s*\[\s*(?<Values>[^\]]*)\]$");
            var valMatch = valExtractor.Match(values);
            var type = valMatch.Groups["Type"].Value;

            switch (type)
            {
                case "I":
                    var ints = separateNumbers(valMatch.Groups["Values"].Value);
                    if (ints.Length > 0)
                    {
                        for (int i = 0; i < ints.Length; i++)
                        {
                            var val = ints[i];
                            c.Add(Convert.ToInt64(val));
                        }
                    }
                    break;
                case "D":
                    var dbls = separateNumbers(valMatch.Groups["Values"].Value);
                    if (dbls.Length > 0)
                    {
                        for (int i = 0; i < dbls.Length; i++)
                        {
                            var val = dbls[i];
                            c.Add(Convert.ToDouble(val, NumberFormatInfo.InvariantInfo));
                        }
                    }
                    break;
                case "BmpCmd":
                case "PaSCmd":
                    // A single PowerValues block for a non point-and-shoot code builds a
                    // BitmapCommand; anything else builds a PointAndShootCommand. Each value list has to end with a space or comma
                    // before '}' to match.
                    var bmpExtractor = new Regex(@"(?<Name>[A-Za-z]+)\s*=\s*\{\s*(?<Vals>([0-9.-]+[\s,]+)*)\}");
                    var mcbmp = bmpExtractor.Matches(valMatch.Groups["Values"].Value);
                    if (mcbmp.Count == 0)
                        throw new FormatException("Unable to parse Bitmap command!");

                    // An ExposureTimes block or a point-and-shoot code always gets a
                    // PointAndShootCommand, so the cast below holds.
                    var bitmap = (mcbmp.Count == 1 && (int)c.CmdCode < (int)CommandCode.MARK_PAS && mcbmp[0].Groups["Name"].Value != "ExposureTimes"
                        ? new BitmapCommand() : new PointAndShootCommand());
                    for (int v = 0; v < mcbmp.Count; v++)
                    {
                        var bmpVals = separateNumbers(mcbmp[v].Groups["Vals"].Value);
                        if (mcbmp[v].Groups["Name"].Value == "PowerValues")
                        {
                            ushort[] powers = new ushort[bmpVals.Length];
                            for (int i = 0; i < bmpVals.Length; i++)
                                powers[i] = Convert.ToUInt16(bmpVals[i]);
                            bitmap.Init(powers, powers.Length);
                        }
                        else if (mcbmp[v].Groups["Name"].Value == "ExposureTimes")
                        {
                            double[] times = new double[bmpVals.Length];
                            for (int i = 0; i < bmpVals.Length; i++)
                                times[i] = Convert.ToDouble(bmpVals[i], CultureInfo.InvariantCulture);
                            ((PointAndShootCommand)bitmap).Init(times, times.Length);
                        }
                    }
                    c.BitmapCmd = bitmap;
                    break;
                case "TransformCmd":
                    var tdExtractor = new Regex(@"\((\s*[0-9.-]+[\s/]+)+\)");
                    var mctd = tdExtractor.Matches(valMatch.Groups["Values"].Value);
                    // The text must hold exactly four parenthesised triples: three matrix rows or
                    // columns followed by the offset. Example: "(1 0 0 /)(0 1 0 /)(0 0 1 /)(5 6 7
                    // /)".
                    if (mctd.Count != 4)
                        throw new FormatException("Unable to parse Transformation command!");

                    var parts = new double[3 * 4];
                    int vIndex = 0;
                    for (int v = 0; v < mctd.Count; v++)
                    {
                        var part = mctd[v].ToString();
                        var td3Extractor = new Regex(@"([0-9.-]+)");
                        var mctd3 = td3Extractor.Matches(part);
                        if (mctd3.Count != 3)
                            throw new FormatException("Unable to parse Transformation command!");

                        for (int s = 0; s < mctd3.Count; s++)
                        {
                            parts[vIndex++] = Convert.ToDouble(mctd3[s].Value, CultureInfo.InvariantCulture);
                        }
                    }

                    var t3d = new Transform3D();

                    // The first nine values fill the matrix with x varying fastest, so value 1
                    // goes to [1,0], not [0,1].
                    int t3dIndex = 0, x = 0, y = 0;
                    for (; t3dIndex < 9; t3dIndex++)
                    {
                        t3d[x, y] = parts[t3dIndex];
                        if (++x == 3)
                        {
                            x = 0; y++;
                        }
                    }
                    // Values 9 to 11 go into the single-index slots 0 to 2, which hold the offset.
                    int dx = 9, tdIndex = 0;
                    for (; dx < 12; dx++)
                    {
                        t3d[tdIndex++] = parts[dx];
                    }

                    c.TransformCmd = t3d;
                    break;
                case "OnOffPattern":
                    var pw = separateNumbers(valMatch.Groups["Values"].Value);
                    c.OnOffPattern = new double[pw.Length];
                    for (int i = 0; i < pw.Length; i++)
                        c.OnOffPattern[i] = Convert.ToDouble(pw[i], CultureInfo.InvariantCulture);
                    break;
                case "SPMessage":
                    var msg = separateNumbers(valMatch.Groups["Values"].Value);
                    c.SPMessage = new byte[msg.Length];
                    for (int i = 0; i < msg.Length; i++)
                        c.SPMessage[i] = byte.Parse(msg[i], NumberStyles.HexNumber);
                    break;
                case "SPGoodResponse":
                    var rep = separateNumbers(valMatch.Groups["Values"].Value);
                    c.SPGoodResponse = new byte[rep.Length];
                    for (int i = 0; i < rep.Length; i++)
                        c.SPGoodResponse[i] = byte.Parse(rep[i], NumberStyles.HexNumber);
                    break;
                case "BitPositions":
                    // Each point needs three X=/Y=/Z= groups, each followed by whitespace, so a
                    // final group with no trailing space is not matched.
                    var vectorsExtractor = new Regex(@"(\s*[XYZ=]+[0-9.-]+\s+){3}");
                    var moreVectors = vectorsExtractor.Matches(valMatch.Groups["Values"].Value);
                    if (moreVectors.Count > 0) // Out of bounds error prevention
                    {
                        c.BitPositions = new Point3DInt[moreVectors.Count];
                        var valsExtractor = new Regex(@"([0-9.-]+)");
                        int vectorIndex = 0;
                        foreach (Match thisVector in moreVectors)
                        {
                            var vals = valsExtractor.Matches(thisVector.Value);
                            // A vector without exactly three numbers leaves its array slot at the
                            // default Point3DInt. Integer parsing throws on decimals.
                            if (vals.Count == 3)
                            {
                                c.BitPositions[vectorIndex++] = new Point3DInt(Convert.ToInt32(vals[0].Value),
                                    Convert.ToInt32(vals[1].Value), Convert.ToInt32(vals[2].Value));
                            }
                        }
                    }
                    break;
                default:
                    throw new NotSupportedException(String.Format("Type {0} is not supported!", valMatch.Groups["Type"].Value));
            }
        }

        static string[] separateNumbers(string list)
        {
            // Splitting on null splits on any whitespace, and empty entries are dropped, so an
            // empty bracket gives a zero-length array.
            return list.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        }

        public void Dispose()
        {
            // Dispose object containment
            if (_bmc != null) _bmc.Dispose();
            if (_transform != null) _transform.Dispose();
            // The byte arrays and bit positions are left in place, so IsOnOffPattern becomes false
            // after Dispose, but the serial port and microvector checks do not change.
            if (_onOffPattern != null) _onOffPattern = null;
        }
        #endregion SERIALIZATION

        #region IEquatable Implementation
        /// <summary> Serves as a hash function for a particular type. </summary>
        public override int GetHashCode()
        {
            // Only the slots in use are mixed in, so stale values beyond IIndex and DIndex do not
            // affect the hash, just as they do not affect Equals.
            Int64 hash = 0;
            for (int i = 0; i < IIndex; i++)
            {
                Int64 tmpInteger;
                Get(i, out tmpInteger);
                hash ^= tmpInteger;
            }
            for (int i = 0; i < DIndex; i++)
            {
                Double tmpDouble;
                Get(i, out tmpDouble);
                hash ^= tmpDouble.GetHashCode();
            }
            // Arrays hash by their contents here, just as Equals compares their contents.
            if (IsTransformation)
                hash ^= 47 + _transform.GetHashCode();
            else if (IsBitmapCommand)
                hash ^= 43 + _bmc.GetHashCode();
            else if (IsOnOffPattern)
                hash ^= 41 + sequenceHash(_onOffPattern);
            else if (IsMicroVectorCommand)
                hash ^= 41 + sequenceHash(_bitPositions);
            // The 64-bit value is folded to 32 bits by XOR-ing its two halves.
            return 53 + ((IIndex << 16 | IIndex << 24) ^ ((int)hash ^ (int)(hash >> 32)));
        }

        private static int sequenceHash<T>(T[] items)
        {
            unchecked
            {
                int h = 17;
                foreach (var item in items)
                    h = h * 31 + EqualityComparer<T>.Default.GetHashCode(item);
                return h;
            }
        }

        /// <summary>
        /// Determines whether the specified <see cref="System.Object"/> is equal to
        /// the current <see cref="OBNELIN.SPICE3.Command"/>.
        /// </summary>
        /// 
        /// <param name="other">The <see cref="System.Object"/> to compare with the
        ///  current <see cref="OBNELIN.SPICE3.Command"/>.</param>
        /// 
        /// <returns>
        /// <c>true</c> if the specified <see cref="System.Object"/> is equal to
        /// the current <see cref="OBNELIN.SPICE3.Command"/>;
        /// otherwise, <c>false</c>.
        /// </returns>
        public override bool Equals(object other)
        {
            if (other == null) return false;
            if (ReferenceEquals(this, other)) return true;
            if (other.GetType() != this.GetType()) return false;
            return Equals(other as Command);
        }

        /// <summary>
        /// Determines whether the specified <see cref="OBNELIN.SPICE3.Command"/> is equal to the
        /// current <see cref="OBNELIN.SPICE3.Command"/>.
        /// </summary>
        /// 
        /// <param name="other">
        /// The <see cref="OBNELIN.SPICE3.Command"/> to compare with the
        /// current <see cref="OBNELIN.SPICE3.Command"/>.</param>
        /// 
        /// <returns>
        /// <c>true</c> if the specified <see cref="OBNELIN.SPICE3.Command"/> is
        /// equal to the current <see cref="OBNELIN.SPICE3.Command"/>;
        /// otherwise, <c>false</c>.
        /// </returns>
        public bool Equals(Command other)
        {
            if (ReferenceEquals(this, other)) return true;

            // The code and both counts must match before any slot is read, so Get stays within the
            // slots in use on both sides.
            if (other == null || CmdCode != other.CmdCode || IIndex != other.IIndex || DIndex != other.DIndex)
                return false;

            for (int i = 0; i < IIndex; i++)
            {
                Int64 thisInt64, otherInt64;
                this.Get(i, out thisInt64);
                other.Get(i, out otherInt64);
                if (thisInt64 != otherInt64) return false;
            }

            for (int i = 0; i < DIndex; i++)
            {
                double thisDouble, otherDouble;
                this.Get(i, out thisDouble);
                other.Get(i, out otherDouble);
                if (thisDouble != otherDouble) return false;
            }

            // The extras are checked in this order, and only the first one this command has is
            // compared. An extra that exists only on the other command is never looked at.
            if (IsTransformation)
                return _transform.Equals(other._transform);
            else if (IsBitmapCommand)
                return _bmc.Equals(other._bmc);
            else if (IsOnOffPattern)
                return _onOffPattern.SequenceEqual(other._onOffPattern);
            else if (IsSerialPortCommand)
            {
                // A serial port code with no message is never equal to anything else, not even a
                // copy of itself.
                if (_spMessage == null || other._spMessage == null)
                    return false;
                return _spGoodResponse == null && other._spGoodResponse == null
                    ? _spMessage.SequenceEqual(other._spMessage)
                    : _spGoodResponse != null && other._spGoodResponse != null
                        && _spMessage.SequenceEqual(other._spMessage)
                        && _spGoodResponse.SequenceEqual(other._spGoodResponse);
            }
            else if(IsMicroVectorCommand)
                return _bitPositions.SequenceEqual(other._bitPositions);
            return true;
        }

        #endregion IEquatable Implementation
    }
}
