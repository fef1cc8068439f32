/*
 * Represents one protocol command on top of RawCommand and classifies it by where its CmdCode
 * falls in the CommandCode ordering or by which flag bits it carries. Text input passes from
 * FromString to EnumerateFromString. That method matches bracketed commands with a regex and
 * decides once for the whole text whether they are in the legacy format. It then either converts
 * legacy commands or builds and validates new ones. GetValueCount walks the values with a
 * CommandValueReader, and equality and hashing defer to RawCommand.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using MsgPack;
using OBNELIN.SPICE3.Utils;

namespace OBNELIN.SPICE3
{
    /// <summary>
    /// SPI DLL and SPICE3 protocol command.
    /// </summary>
    [Serializable]
    public class Command : RawCommand, IClearable, IEquatable<Command>
    {
        public bool IsPointAndShootCommand
        {
            get { return IsBitmapCommand && CmdCode >= CommandCode.TWOD_POINTS_1MICROVECTORS; }
        }

        public bool IsBitmapCommand
        {
            // The upper bound is exclusive, so RESERVED_7 itself is not a bitmap command.
            get { return CmdCode >= CommandCode.BMPLOGO_BINARY && CmdCode < CommandCode.RESERVED_7; }
        }

        public bool IsTransformation
        {
            get { return CmdCode == CommandCode.TRANSFORMATION; }
        }
        
        public bool IsOnOffPattern
        {
            get { return CmdCode == CommandCode.DASHED_LINE_PATTERN; }
        }
        
        public bool IsBranchCommand
        {
            // Every code above SERIAL_WRITE counts, with no upper bound.
            get { return CmdCode > CommandCode.SERIAL_WRITE; }
        }
        
        public bool IsVectorCommand
        {
            // Both bounds are exclusive, so RESERVED_1 and RESERVED_2 are not vector commands. The
            // jump and mark tests split this range further.
            get { return CmdCode > CommandCode.RESERVED_1 && CmdCode < CommandCode.RESERVED_2; }
        }
        
        public bool IsJumpCommand
        {
            get { return IsVectorCommand && CmdCode < CommandCode.OLD_JUMP_VECTOR_OUTLINE_SKYWRITING; }
        }

        public bool IsMarkCommand
        {
            get { return IsVectorCommand && CmdCode > CommandCode.OLD_TENMHZ_32TO16BIT_TURBO; }
        }
        
        public bool IsCurveCommand
        {
            get { return CmdCode > CommandCode.CREATE_BCURVE && CmdCode < CommandCode.INTERNAL_12BIT_BITMAP_JUMP; }
        }
        
        public bool IsImgCommand
        {
            get { return CmdCode > CommandCode.I_RGB12 && CmdCode < CommandCode.RESERVED_7; }
        }
        
        public bool IsSerialPortCommand
        {
            get { return CmdCode > CommandCode.LPH_OLD_HalfSPI && CmdCode < CommandCode.RESERVED_3; }
        }

        public bool Is3DCommand
        {
            // This is a flag test rather than a range: all bits of BOOLEAN_SET must be set in the
            // code, and the code must also lie in the vector range.
            get { return IsVectorCommand && (CmdCode & CommandCode.BOOLEAN_SET) == CommandCode.BOOLEAN_SET; }
        }

        public bool IsRelCommand
        {
            get { return IsVectorCommand && (CmdCode & CommandCode.INCR_COUNTER) == CommandCode.INCR_COUNTER; }
        }

        public bool IsMicroVectorCommand
        {
            // Unlike the two flag tests above, this one does not require a vector command.
            get { return (CmdCode & CommandCode.INTERNAL_ADD_MICROVECTORS_CMD) == CommandCode.INTERNAL_ADD_MICROVECTORS_CMD; }
        }

        /// <summary>
        /// Wraps a parsed RawCommand for commands matched in the new format by EnumerateFromString.
        /// </summary>
        private Command(RawCommand command)
            : base(command)
        {
        }

        public Command()
            : base()
        {
        }

        public Command(CommandCodeAcronym c, int initialSize = 12)
            : this((CommandCode)c, initialSize)
        {
        }

        /// <summary>
        /// This constructor must be used with internal only or at least to test a internal command
        /// in a public command. Use the constructor with CommandCodeAcronym instead!
        /// </summary>
        public Command(CommandCode c, int initialSize = 12)
            : base(c, initialSize)
        {
        }

        public Command(CommandCode c, byte[] payload)
            : base(c, payload)
        {
        }

        /// <summary>
        /// Copy constructor.
        /// </summary>
        public Command(Command other)
            : base(other)
        {
        }

        public override string ToString()
        {
            return base.ToString();
        }

        /// <summary>
        /// Creates a Command from a human readable string.
        /// This string contains the command name as acronym or string, followed by newline seperated parameter values.
        /// </summary>
        public static Command FromString(string command)
        {
            // This is only a shape check: the text must have at least three characters and be
            // enclosed in braces. The content is checked by the parser.
            if (command.Length < 3 || !command.StartsWith("{") || !command.EndsWith("}"))
            {
                throw new FormatException(String.Format("Format of command string is not valid: {0}", command));
            }

            // EnumerateFromString is a lazy iterator, so only the first matched command is
            // converted or validated here. Any further commands in the string are never processed.
            var enumerator = EnumerateFromString(command).GetEnumerator();
            if (enumerator.MoveNext()) return enumerator.Current;
            throw new ArgumentException("Invalid command: " + command, nameof(command));
        }

        internal static IEnumerable<Command> EnumerateFromString(string listText)
        {
            var matches = RgxBracketedCommand.Matches(listText);
            // The format is decided once for all matches, so a text mixing both formats is parsed
            // entirely in one of them.
            if (IsLegacyCommand(matches))
            {
                // Matched commands are legacy commands in the old {} curly bracket format. Convert and return them.
                foreach (Match m in matches)
                {
                    var command = LegacyCommand.Command.FromString(m.Value);
                    yield return CommandValidator.ConvertLegacyCommand(command);
                }
            }
            else
            {
                // Match commands in the new way
                foreach (Match m in matches)
                {
                    var command = new Command(FromMatch(m));
                    // Runs before the yield, so callers only receive commands that have passed
                    // through ConvertAndValidate.
                    CommandValidator.ConvertAndValidate(command);
                    yield return command;
                }
            }
        }

        /// <summary>
        /// Scans the Type captures in order and returns on the first decisive one. A type known to
        /// CommandValue.ParseType means the new format; one of the listed names means the legacy
        /// format. For example, if the first Type capture is "BmpCmd" and ParseType does not
        /// recognise it, the result is true. Text with no Type captures, or only unknown ones,
        /// gives false.
        /// </summary>
        private static bool IsLegacyCommand(MatchCollection matches)
        {
            foreach (Match match in matches)
            {
                if (match.Groups["Type"].Success)
                {
                    foreach (Capture capture in match.Groups["Type"].Captures)
                    {
                        // This check comes before the name list, so a name recognised by ParseType
                        // counts as new format even if it also appears below.
                        if (CommandValue.ParseType(capture.Value) != null)
                            return false;

                        switch (capture.Value)
                        {
                            case "BmpCmd":
                            case "PaSCmd":
                            case "TransformCmd":
                            case "OnOffPattern":
                            case "BitPositions":
                            case "SPMessage":
                            case "SPGoodResponse":
                            case "D":
                            case "I":
                                return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Number of present values (payload and parameters).
        /// </summary>
        public int GetValueCount()
        {
            var cnt = 0;
            // The reader is disposed once counting ends. Each successful SkipNext adds one, so a
            // command with no values counts 0.
            using (var reader = new CommandValueReader(this))
            {
                while (reader.SkipNext())
                {
                    cnt++;
                }
            }
            return cnt;
        }

        public override int GetHashCode()
        {
            // Adding a constant keeps hashes equal for commands that RawCommand considers equal,
            // matching Equals. The addition wraps on overflow in the default unchecked context.
            var hash = 53;
            hash += base.GetHashCode();
            return hash;
        }

        public override bool Equals(object other)
        {
            if (other == null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // This is an exact type comparison: a subclass instance never equals a plain Command,
            // even with the same content.
            if (other.GetType() != GetType())
            {
                return false;
            }

            return Equals(other as Command);
        }

        public bool Equals(Command other)
        {
            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // A null argument is passed on to RawCommand.Equals.
            return base.Equals(other);
        }
    }
}
