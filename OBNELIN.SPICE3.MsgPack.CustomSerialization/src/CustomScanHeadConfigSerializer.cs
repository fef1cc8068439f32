using System.Collections.Generic;

using MsgPack;
using MsgPack.Serialization;

using OBNELIN.MsgPack.Rpc;
using OBNELIN.SPICE3.Utils;

namespace OBNELIN.SPICE3.MsgPack.CustomSerialization
{
    /// <summary>
    /// Serializes a scan head configuration as a four-element array: config version, field
    /// transform, field-correction flag, then an array of axis parameter sets.
    /// </summary>
    public class CustomScanHeadConfigSerializer : CustomConfigSerializer<ScanHeadConfig>
    {
        private readonly MessagePackSerializer<Transform3D> _xfSerializer;
        private readonly MessagePackSerializer<AxisParameterSet> _asSerializer;

        public CustomScanHeadConfigSerializer(SerializationContext serializationContext, OBNELIN.MsgPack.Rpc.Rpc rpc) : base(serializationContext, rpc)
        {
            _xfSerializer = serializationContext.Serializers.Get<Transform3D>(serializationContext);
            _asSerializer = serializationContext.Serializers.Get<AxisParameterSet>(serializationContext);
        }

        protected override void PackToCore(Packer packer, ScanHeadConfig value)
        {
            // Four value array total: config version, field transform, field correction enable, and axes.
            packer.PackArrayHeader(4);

            // Same format as ConfigBase object.
            packer.Pack(((ConfigBase)value).ConfigVersion);

            // Pack transform matrix.
            _xfSerializer.PackTo(packer, value.FieldTransform);

            // Pack field correction enable.
            packer.Pack(value.EnableFieldCorrection);

            // Pack axes array
            packer.PackArrayHeader(value.Axes.Length);
            // The axis count comes from the array itself, so the wire array length always matches
            // Axes.Length on the sending side.
            for (int i = 0; i < value.Axes.Length; i++)
                _asSerializer.PackTo(packer, value.Axes[i]);
        }

        protected override ScanHeadConfig UnpackFromCore(Unpacker unpacker)
        {
            // Create the function return
            ScanHeadConfig value = new ScanHeadConfig();

            // Get the array header length.
            MsgPackSerializerHelper.GetArrayHeader(unpacker);
            
            // Set and verify the config version.
            MsgPackSerializerHelper.SetAndVerifyConfigVersion(value, MsgPackSerializerHelper.ReadInt32(unpacker));

            // Unpack transform matrix
            unpacker.Read();
            // The transform serializer expects the unpacker to already sit on the transform's
            // array header, which is why Read is called just before.
            value.FieldTransform = _xfSerializer.UnpackFrom(unpacker);

            // Unpack field correction enable flag
            value.EnableFieldCorrection = MsgPackSerializerHelper.ReadBool(unpacker);

            // Unpack axes array
            uint axesCount = MsgPackSerializerHelper.ReadArrayHeader(unpacker);
            // Any number of axes is accepted here; the resulting array length equals the count in
            // the message, including zero.
            List<AxisParameterSet> axes = new List<AxisParameterSet>();
            for (uint i = 0; i < axesCount; i++)
            {
                // Each element needs the unpacker advanced onto its header before the nested
                // serializer reads it.
                unpacker.Read();
                axes.Add(_asSerializer.UnpackFrom(unpacker));
            }
            value.Axes = axes.ToArray();

            return value;
        }
    }
}
