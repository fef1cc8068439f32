/*
 * Writes a QuadratureDecoderModule as a seven-element array of config version, simulation flag,
 * simulation speed and acceleration, invert and index flags, and distance per count, and reads the
 * same sequence back. The version is checked before any setting is assigned.
 */
using MsgPack;
using MsgPack.Serialization;

namespace OBNELIN.SPICE3.MsgPack.CustomSerialization
{
    public class CustomQuadratureDecoderModuleSerializer : CustomSerializer<QuadratureDecoderModule>
    {
        public CustomQuadratureDecoderModuleSerializer(SerializationContext serializationContext)
            : base(serializationContext)
        {

        }

        protected override void PackToCore(Packer packer, QuadratureDecoderModule value)
        {
            packer.PackArrayHeader(7);
            packer.Pack(value.ConfigVersion);
            packer.Pack(value.SimulateEncoder);
            packer.Pack(value.SimulationSpeed);
            packer.Pack(value.SimulationAcceleration);
            packer.Pack(value.InvertDirection);
            packer.Pack(value.EnableIndex);
            // The pack order here is the wire order: each Pack call must line up with the matching
            // read in UnpackFromCore, or values shift into the wrong fields or fail to read as
            // their type.
            packer.Pack(value.DistancePerCount);
        }

        protected override QuadratureDecoderModule UnpackFromCore(Unpacker unpacker)
        {
            var scannerModule = new QuadratureDecoderModule();

            unpacker.GetArrayHeader();
            scannerModule.SetAndVerifyConfigVersion(unpacker.ReadInt32());

            scannerModule.SimulateEncoder = unpacker.ReadBool();
            scannerModule.SimulationSpeed = unpacker.ReadDouble();
            scannerModule.SimulationAcceleration = unpacker.ReadDouble();
            scannerModule.InvertDirection = unpacker.ReadBool();
            scannerModule.EnableIndex = unpacker.ReadBool();
            scannerModule.DistancePerCount = unpacker.ReadDouble();

            return scannerModule;
        }
    }
}
