using MsgPack;
using MsgPack.Serialization;
using OBNELIN.MsgPack.Rpc;
using OBNELIN.SPICE3.Utils;

namespace OBNELIN.SPICE3.MsgPack.CustomSerialization
{
    /// <summary>
    /// Represents the custom serializer for <see cref="OpticalParameters"/> class.
    /// </summary>
    public class CustomOpticalParametersSerializer : CustomConfigSerializer<OpticalParameters>
    {
        /// <summary>
        /// Contains the serializer for <see cref="Point3D"/> used for
        /// serialization of its optical parameters.
        /// </summary>
        private readonly MessagePackSerializer<Point3D> _p3dSerializer;

        /// <summary>
        /// Initializes a new instance of <see cref="CustomOpticalParametersSerializer"/> class.
        /// </summary>
        /// <param name="serializationContext">Used during serialization context, given from .NET deserializer.</param>
        /// <param name="rpc">The OBNELIN MsgPack rpc instance.</param>
        public CustomOpticalParametersSerializer(SerializationContext serializationContext, Rpc rpc)
            : base(serializationContext, rpc)
        {
            // Get required serializers
            _p3dSerializer = serializationContext.Serializers.Get<Point3D>(serializationContext);
        }

        /// <summary>Pack the optical parameters to stream.</summary>
        /// <param name="packer">The msgpack packer.</param>
        /// <param name="value">optical parameters to serialize.</param>
        protected override void PackToCore(Packer packer, OpticalParameters value)
        {
            // Fixed 26-element layout; adding or removing a field means changing this count and
            // the unpack order together.
            packer.PackArrayHeader(26);
            // Both the config version and the minor version are sent, but on unpacking the config
            // version is skipped and only the minor version is restored.
            packer.Pack(value.ConfigVersion);
            packer.Pack(value.MinorVersion);
            packer.Pack(value.UsedAxes, SerializationContext);
            packer.Pack(value.HeadFormat, SerializationContext);
            packer.Pack(value.XLayers, SerializationContext);
            packer.Pack(value.YLayers, SerializationContext);
            packer.Pack(value.ZLayers, SerializationContext);
            packer.Pack(value.MLayers, SerializationContext);
            packer.Pack(value.MaxAngleX);
            packer.Pack(value.MaxAngleY);
            packer.Pack(value.MaxMagnification);
            packer.Pack(value.Y2Z0);
            packer.Pack(value.X2Y);
            packer.Pack(value.O2X);
            packer.Pack(value.FocalLength);
            packer.Pack(value.MaxLensTravel);
            // FieldSize and FieldOffset are nested 3-element arrays written through the Point3D
            // serializer rather than flat numbers.
            _p3dSerializer.PackTo(packer, value.FieldSize);
            _p3dSerializer.PackTo(packer, value.FieldOffset);
            packer.Pack(value.Aperture);
            packer.Pack(value.WorkingDistance);
            packer.Pack(value.Wavelength);
            packer.Pack(value.BitPerMicronZ0);
            packer.Pack(value.BitPerMicronZ1);
            packer.Pack(value.BitPerMicronE0);
            packer.Pack(value.BitPerMicronE1);
            // A null hash is sent as an empty string, so after a round trip a null Hash comes back
            // as "" and never as null.
            packer.Pack(value.Hash ?? "", SerializationContext);
        }

        /// <summary>Unpack an optical parameters object from stream.</summary>
        /// <param name="unpacker">The msgpack unpacker.</param>
        /// <returns>Deserialized optical parameters object.</returns>
        protected override OpticalParameters UnpackFromCore(Unpacker unpacker)
        {
            var value = new OpticalParameters();

            // Verify the unpacked array length
            unpacker.GetArrayHeader();

            // Skip the optical parameters config version
            unpacker.Read();

            value.MinorVersion = unpacker.ReadInt32();
            // The axis, head format and layer enums travel as integers and are cast back
            // unchecked, so an unknown number yields an undefined enum value rather than an error.
            value.UsedAxes = (Axes)unpacker.ReadInt32();
            value.HeadFormat = (ScanHeadFormat)unpacker.ReadInt32();
            value.XLayers = (LAYERS)unpacker.ReadInt32();
            value.YLayers = (LAYERS)unpacker.ReadInt32();
            value.ZLayers = (LAYERS)unpacker.ReadInt32();
            value.MLayers = (LAYERS)unpacker.ReadInt32();
            value.MaxAngleX = unpacker.ReadDouble();
            value.MaxAngleY = unpacker.ReadDouble();
            value.MaxMagnification = unpacker.ReadDouble();
            value.Y2Z0 = unpacker.ReadDouble();
            value.X2Y = unpacker.ReadDouble();
            value.O2X = unpacker.ReadDouble();
            value.FocalLength = unpacker.ReadDouble();
            value.MaxLensTravel = unpacker.ReadDouble();

            // Read positions the unpacker on the nested point array before the Point3D serializer
            // reads its three doubles.
            unpacker.Read();
            value.FieldSize = _p3dSerializer.UnpackFrom(unpacker);

            unpacker.Read();
            value.FieldOffset = _p3dSerializer.UnpackFrom(unpacker);

            value.Aperture = unpacker.ReadDouble();
            value.WorkingDistance = unpacker.ReadDouble();
            value.Wavelength = unpacker.ReadDouble();
            value.BitPerMicronZ0 = unpacker.ReadDouble();
            value.BitPerMicronZ1 = unpacker.ReadDouble();
            value.BitPerMicronE0 = unpacker.ReadDouble();
            value.BitPerMicronE1 = unpacker.ReadDouble();
            // Read through the helper and converted with AsString, matching the string written by
            // PackToCore.
            value.Hash = MsgPackSerializerHelper.Read(unpacker).AsString();

            return value;
        }

    }
}
