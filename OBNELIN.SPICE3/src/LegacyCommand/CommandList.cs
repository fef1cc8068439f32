/*
 * Keeps an ordered list of legacy commands. FromString builds it from text by parsing each
 * brace-delimited command with Command.FromString. Load unpacks it from a MessagePack file through
 * custom serializers, then validates every command. ConvertCommands maps each stored command to
 * the newer command type on demand.
 */
using MsgPack.Serialization;
using OBNELIN.SPICE3.Utils;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Runtime.Serialization;
using System;
using System.Text.RegularExpressions;

namespace OBNELIN.SPICE3.LegacyCommand
{
    /// <summary>
    /// Defines a serie of commands to be executed sequentially by the BitCntrl board.
    /// </summary>
    public class CommandList
    {
        /// <summary>Inits a command list from string.</summary>
        public static CommandList FromString(string commandList)
        {
            var lst = new CommandList();

            var simpleCommand = @"\{\s*\[?\s*(?<Command>[A-Za-z0-9]+)(?<Param>(\s*,\s*[A-Za-z]+\s*\[[^\]]*\])+)?\s*\]?\s*\}";
            // The optional "[digits]" prefix is matched but not captured, so group 1 holds only
            // the braced command; "[3]{ NOOP }" yields "{ NOOP }".
            string cmdTemplate = String.Format(@"(?:\[\d+\])?({0})", simpleCommand);

            // First find outer level commands
            var cmdMatches = Regex.Matches(commandList, cmdTemplate);
            foreach (Match cmd in cmdMatches)
            {
                // This is not caught here, so one command that fails to parse aborts the whole
                // list.
                lst.Append(Command.FromString(cmd.Groups[1].Value));
            }

            return lst;
        }

        internal List<Command> _list = new List<Command>();

        internal CommandList() { }

        internal void Append(Command command)
        {
            _list.Add(command);
        }

        #region SERIALIZERS

        /// <summary>Loads and deserializes a list from file.</summary>
        public static CommandList Load(String filePath)
        {
            if (!File.Exists(filePath))
                throw new FileNotFoundException(String.Format("File {0} does not exist!", filePath));

            SerializationContext ctx = new SerializationContext();
            // Enums are stored as their numeric values, so changing CommandCode numbers changes
            // what existing files mean.
            ctx.EnumSerializationOptions.SerializationMethod = EnumSerializationMethod.ByUnderlyingValue;
            ctx.Serializers.Register<Transform3D>(new CustomTransform3DSerializer(ctx));
            ctx.Serializers.Register<Point3DInt>(new CustomPoint3DIntSerializer(ctx));
            ctx.Serializers.Register<BitmapCommand>(new CustomBitmapCommandSerializer(ctx));
            ctx.Serializers.Register<PointAndShootCommand>(new CustomPointAndShootCommandSerializer(ctx));
            ctx.Serializers.Register<Command>(new CustomCommandSerializer(ctx));
            ctx.Serializers.Register<CommandList>(new CustomClientCommandListSerializer(ctx));

            CommandList deserialized = null;

            // FileShare.ReadWrite lets other handles keep the file open for writing while it is
            // read.
            using (var file = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                deserialized = ctx.GetSerializer<CommandList>().Unpack(file);

            if (deserialized == null)
                throw new SerializationException(String.Format("Unable to load list {0}. Deserialization failed!", filePath));

            // This runs the same conversion and validation that Command.FromString applies to
            // parsed text.
            foreach (var cmd in deserialized._list)
                CommandValidator.TryConvertAndValidate(cmd);

            return deserialized;
        }

        /// <summary>
        /// Converts commands from legacy to SPICE3.
        /// </summary>
        public IEnumerable<OBNELIN.SPICE3.Command> ConvertCommands()
        {
            // With yield, nothing is converted until the result is enumerated, and each
            // enumeration converts again.
            foreach (var legacyCommand in _list)
                yield return OBNELIN.SPICE3.CommandValidator.ConvertLegacyCommand(legacyCommand);
        }

        #endregion SERIALIZERS
    }
}
