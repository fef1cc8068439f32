using System;

using MsgPack;
using MsgPack.Serialization;

using OBNELIN.MsgPack.Rpc;

namespace OBNELIN.SPICE3.MsgPack.CustomSerialization
{
    /// <summary>
    /// Serializes system settings as a six-element array; the monitoring section uses the
    /// eight-element layout up to supported version 4 and the thirteen-element layout above it.
    /// </summary>
    public class CustomSystemConfigSerializer : CustomConfigSerializer<SystemConfig>
    {
        private readonly MessagePackSerializer<TimeZone> _tzSerializer;
        private readonly MessagePackSerializer<ScannerMonitoringConfig> _shemSerializer;
        private readonly MessagePackSerializer<ScannerMonitoringConfig> _shem2Serializer;

        public CustomSystemConfigSerializer(SerializationContext serializationContext, OBNELIN.MsgPack.Rpc.Rpc rpc) : base(serializationContext, rpc)
        {
            _tzSerializer = serializationContext.Serializers.Get<TimeZone>(serializationContext);
            // These are built directly rather than fetched from the context, because both handle
            // ScannerMonitoringConfig and the choice between them depends on the version.
            _shemSerializer = new CustomScannerMonitoringConfigSerializer(serializationContext);
            _shem2Serializer = new CustomScannerMonitoringConfigSerializer2(serializationContext);
        }

        protected override void PackToCore(Packer packer, SystemConfig value)
        {
            int version = GetSupportedConfigVersion(value);

            // Six value array total: the config version and five system configuration values.
            packer.PackArrayHeader(6);

            // Same format as ConfigBase object.
            packer.Pack(version);

            // Pack optional standalone mode flag.
            packer.Pack(value.EnableStandAloneMode);

            // Pack optional startup list ID.
            packer.Pack(value.StandAloneListID);

            // Pack the execute on error list ID.
            packer.Pack(value.StandAloneExecuteOnErrorListID);

            // Pack the TimeZone.
            _tzSerializer.PackTo(packer, value.TimeZone);

            // Pack the scanner monitering settings.
            if (version > 4)
                _shem2Serializer.PackTo(packer, value.ScannerMonitoring);
            else
                _shemSerializer.PackTo(packer, value.ScannerMonitoring);
        }

        protected override SystemConfig UnpackFromCore(Unpacker unpacker)
        {
            // Create the function return object.
            SystemConfig value = new SystemConfig();
            // The layout is chosen from the locally supported version; the version inside the
            // message is skipped, so both sides must agree on it.
            int version = GetSupportedConfigVersion(value);

            // Get the array header length.
            MsgPackSerializerHelper.GetArrayHeader(unpacker);

            // Skip the config version.
            unpacker.Read();

            // Unpack optional standalone mode flag.
            value.EnableStandAloneMode = MsgPackSerializerHelper.ReadBool(unpacker);

            // Unpack optional startup list ID.
            value.StandAloneListID = MsgPackSerializerHelper.ReadInt32(unpacker);

            // Unpack the execute on error list ID.
            value.StandAloneExecuteOnErrorListID = MsgPackSerializerHelper.ReadInt32(unpacker);

            // Unpack the TimeZone.
            unpacker.Read();
            value.TimeZone = _tzSerializer.UnpackFrom(unpacker);

            // Unpack the scanner monitering settings.
            unpacker.Read();
            if (version > 4)
                value.ScannerMonitoring = _shem2Serializer.UnpackFrom(unpacker);
            else
                value.ScannerMonitoring = _shemSerializer.UnpackFrom(unpacker);

            return value;
        }
    }
}
