using MsgPack;
using MsgPack.Serialization;
using static OBNELIN.SPICE3.MsgPack.CustomSerialization.MsgPackSerializerHelper;

namespace OBNELIN.SPICE3.MsgPack.CustomSerialization
{
	/// <summary>
	/// Packs motor axis variables as a fixed eight-element array; field order here and in
	/// UnpackFromCore must stay identical.
	/// </summary>
	public class CustomMotorAxisVariablesSerializer : CustomSerializer<MotorAxisVariables>
	{
		public CustomMotorAxisVariablesSerializer(SerializationContext serializationContext) : base(serializationContext)
		{
		}

		protected override void PackToCore(Packer packer, MotorAxisVariables value)
		{
			packer.PackArrayHeader(8);
			packer.Pack(value.Velocity);
			packer.Pack(value.Acceleration);
			// HomingMethod is sent as its integer value, so its member numbers are part of the
			// format.
			packer.Pack((int)value.HomingMethod);
			packer.Pack(value.HomingFastSpeed);
			packer.Pack(value.HomingSlowSpeed);
			packer.Pack(value.HomingAcceleration);
			packer.Pack(value.OriginPosition);
			packer.Pack(value.HomeOffset);
		}

		protected override MotorAxisVariables UnpackFromCore(Unpacker unpacker)
		{
			var result = new MotorAxisVariables();
			// Count is not compared with eight; each read assumes the next element is the expected
			// field.
			GetArrayHeader(unpacker);
			result.Velocity = ReadDouble(unpacker);
			result.Acceleration = ReadDouble(unpacker);
			result.HomingMethod = (HomingMethod)ReadInt32(unpacker);
			result.HomingFastSpeed = ReadDouble(unpacker);
			result.HomingSlowSpeed = ReadDouble(unpacker);
			result.HomingAcceleration = ReadDouble(unpacker);
			result.OriginPosition = ReadDouble(unpacker);
			result.HomeOffset = ReadDouble(unpacker);
			return result;
		}
	}
}
