/*
 * Writes and reads a LaserConfig as a flat MessagePack array whose shape depends on the version
 * supported by the remote client. From version 8 on, the array has 30 elements and carries the
 * config's own version. Below 8, it has 25 elements, the version slot carries 7, and the five
 * fields ending in 1 are left out. Both methods walk the fields in one fixed order, and each
 * version-8 field sits right after its base field, so both must always change together.
 */
using MsgPack;
using MsgPack.Serialization;
using OBNELIN.MsgPack.Rpc;

namespace OBNELIN.SPICE3.MsgPack.CustomSerialization
{
    public class CustomLaserConfigSerializer : CustomConfigSerializer<LaserConfig>
    {
        // ReSharper disable once UnusedMember.Global
        public CustomLaserConfigSerializer(SerializationContext serializationContext, Rpc rpc) : base(serializationContext, rpc)
        {
        }

        protected override void PackToCore(Packer packer, LaserConfig value)
        {
            var supportedConfigVersion = GetSupportedConfigVersion(value);
            // The 25 base elements are the version, three polarities, nine doubles from FpsStart
            // to PowerWriteWidth, two power targets, SimmerPower, four tickle and sync settings,
            // and five enable flags. Version 8 adds PowerScale1, HotPowerTarget1 and three enable
            // flags, giving 30.
            packer.PackArrayHeader(supportedConfigVersion >= 8 ? 30 : 25);

            // A peer below version 8 is always told 7, matching the 25-element layout it receives,
            // whatever version this config holds.
            packer.Pack(supportedConfigVersion >= 8 ? value.ConfigVersion : 7);
            packer.Pack(value.FpsPolarity, SerializationContext);
            packer.Pack(value.GatePolarity, SerializationContext);
            packer.Pack(value.LMPolarity, SerializationContext);
            packer.Pack(value.FpsStart);
            packer.Pack(value.FpsWidth);
            packer.Pack(value.GateSetup);
            packer.Pack(value.GateHold);
            packer.Pack(value.LaserTriggerDelay);
            packer.Pack(value.PowerScale);
            // Adding or removing a conditional field means changing the header count above and the
            // matching read in UnpackFromCore.
            if (supportedConfigVersion >= 8) packer.Pack(value.PowerScale1, SerializationContext);
            packer.Pack(value.PowerChangeSetup);
            packer.Pack(value.PowerWriteDelay);
            packer.Pack(value.PowerWriteWidth);
            packer.Pack(value.HotPowerTarget, SerializationContext);
            if (supportedConfigVersion >= 8) packer.Pack(value.HotPowerTarget1, SerializationContext);
            packer.Pack(value.SimmerPowerTarget, SerializationContext);
            packer.Pack(value.SimmerPower);
            packer.Pack(value.EnableTickle);
            packer.Pack(value.TickleFrequency);
            packer.Pack(value.TickleWidth);
            packer.Pack(value.EnableLaserSync);

            packer.Pack(value.EnableGateModulatesLm);
            packer.Pack(value.EnablePowerCorrection);
            if (supportedConfigVersion >= 8) packer.Pack(value.EnablePowerCorrection1, SerializationContext);
            packer.Pack(value.EnableVelocityCorrection);
            if (supportedConfigVersion >= 8) packer.Pack(value.EnableVelocityCorrection1, SerializationContext);
            packer.Pack(value.EnablePowerCalibration);
            if (supportedConfigVersion >= 8) packer.Pack(value.EnablePowerCalibration1, SerializationContext);
            packer.Pack(value.EnableEquallySpacedPulses);
        }

        protected override LaserConfig UnpackFromCore(Unpacker unpacker)
        {
            var value = new LaserConfig();            
            // The version comes from a fresh instance, so with no client info the layout follows a
            // new LaserConfig's default version, not the version slot in the stream.
            var configVersion = GetSupportedConfigVersion(value);
            // This only checks that the current datum is an array header, which the caller must
            // already have read. The 25 or 30 count is not compared.
            MsgPackSerializerHelper.GetArrayHeader(unpacker);
            // ReSharper disable once NotAccessedVariable
            var data = unpacker.Read(); // configVersion is unpacked in deserializer
            // Reads mirror PackToCore one for one. Enum fields travel as integers and are cast
            // back, and each helper throws SerializationException when no datum can be read.
            value.FpsPolarity = (Polarity)MsgPackSerializerHelper.ReadInt32(unpacker);
            value.GatePolarity = (Polarity)MsgPackSerializerHelper.ReadInt32(unpacker);
            value.LMPolarity = (Polarity)MsgPackSerializerHelper.ReadInt32(unpacker);
            value.FpsStart = MsgPackSerializerHelper.ReadDouble(unpacker);
            value.FpsWidth = MsgPackSerializerHelper.ReadDouble(unpacker);
            value.GateSetup = MsgPackSerializerHelper.ReadDouble(unpacker);
            value.GateHold = MsgPackSerializerHelper.ReadDouble(unpacker);
            value.LaserTriggerDelay = MsgPackSerializerHelper.ReadDouble(unpacker);
            value.PowerScale = MsgPackSerializerHelper.ReadDouble(unpacker);
            // Example: with configVersion 8, PowerScale1 is read here, before PowerChangeSetup.
            // With 7, the next double read is PowerChangeSetup itself.
            if (configVersion >= 8) value.PowerScale1 = MsgPackSerializerHelper.ReadDouble(unpacker);
            value.PowerChangeSetup = MsgPackSerializerHelper.ReadDouble(unpacker);
            value.PowerWriteDelay = MsgPackSerializerHelper.ReadDouble(unpacker);
            value.PowerWriteWidth = MsgPackSerializerHelper.ReadDouble(unpacker);
            value.HotPowerTarget = (PowerTarget)MsgPackSerializerHelper.ReadInt32(unpacker);
            if (configVersion >= 8) value.HotPowerTarget1 = (PowerTarget)MsgPackSerializerHelper.ReadInt32(unpacker);
            value.SimmerPowerTarget = (PowerTarget)MsgPackSerializerHelper.ReadInt32(unpacker);
            value.SimmerPower = MsgPackSerializerHelper.ReadUInt16(unpacker);
            value.EnableTickle = MsgPackSerializerHelper.ReadBool(unpacker);
            value.TickleFrequency = MsgPackSerializerHelper.ReadDouble(unpacker);
            value.TickleWidth = MsgPackSerializerHelper.ReadDouble(unpacker);
            value.EnableLaserSync = MsgPackSerializerHelper.ReadBool(unpacker);
            value.EnableGateModulatesLm = MsgPackSerializerHelper.ReadBool(unpacker);
            value.EnablePowerCorrection = MsgPackSerializerHelper.ReadBool(unpacker);
            if (configVersion >= 8) value.EnablePowerCorrection1 = MsgPackSerializerHelper.ReadBool(unpacker);
            value.EnableVelocityCorrection = MsgPackSerializerHelper.ReadBool(unpacker);
            if (configVersion >= 8) value.EnableVelocityCorrection1 = MsgPackSerializerHelper.ReadBool(unpacker);
            value.EnablePowerCalibration = MsgPackSerializerHelper.ReadBool(unpacker);
            if (configVersion >= 8) value.EnablePowerCalibration1 = MsgPackSerializerHelper.ReadBool(unpacker);
            value.EnableEquallySpacedPulses = MsgPackSerializerHelper.ReadBool(unpacker);
            return value;
        }
    }
}
