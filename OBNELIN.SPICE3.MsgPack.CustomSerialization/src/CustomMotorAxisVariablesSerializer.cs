/*
 * Converts motor axis motion and homing settings to and from an eight-element MessagePack array,
 * with packing and unpacking following one fixed field order.
 */
using MsgPack;
using MsgPack.Serialization;

namespace OBNELIN.SPICE3.MsgPack.CustomSerialization
{
	public class CustomMotorAxisVariablesSerializer : CustomSerializer<MotorAxisVariables>
	{
		public CustomMotorAxisVariablesSerializer(SerializationContext serializationContext) : base(serializationContext)
		{
		}

		protected override void PackToCore(Packer packer, MotorAxisVariables value)
		{
			// Eight values follow, so adding or reordering a field needs the same change in
			// UnpackFromCore.
			packer.PackArrayHeader(8);
			packer.Pack(value.Velocity);
			packer.Pack(value.Acceleration);
			// The homing method travels as an int and is cast back to HomingMethod on read, so any
			// integer, even one the enum does not define, comes back unchanged.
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
			unpacker.GetArrayHeader();
			result.Velocity = unpacker.ReadDouble();
			result.Acceleration = unpacker.ReadDouble();
			result.HomingMethod = (HomingMethod)unpacker.ReadInt32();
			result.HomingFastSpeed = unpacker.ReadDouble();
			result.HomingSlowSpeed = unpacker.ReadDouble();
			result.HomingAcceleration = unpacker.ReadDouble();
			result.OriginPosition = unpacker.ReadDouble();
			result.HomeOffset = unpacker.ReadDouble();
			return result;
		}
	}
}
