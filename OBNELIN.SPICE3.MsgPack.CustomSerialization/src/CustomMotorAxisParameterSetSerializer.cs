/*
 * Converts a motor axis parameter set to and from a MessagePack array of seven positional fields,
 * so only the field order identifies each value on the wire.
 */
using MsgPack;
using MsgPack.Serialization;

namespace OBNELIN.SPICE3.MsgPack.CustomSerialization
{
	public class CustomMotorAxisParameterSetSerializer : CustomSerializer<MotorAxisParameterSet>
	{
		public CustomMotorAxisParameterSetSerializer(SerializationContext serializationContext) : base(serializationContext)
		{
		}

		protected override void PackToCore(Packer packer, MotorAxisParameterSet value)
		{
			// The count must match the seven Pack calls below, and UnpackFromCore reads the fields
			// back by position in the same order.
			packer.PackArrayHeader(7);
			packer.Pack(value.UnitsPerStep);
			packer.Pack(value.MaximumSoftLimit);
			packer.Pack(value.MinimumSoftLimit);
			// The enum travels as its integer value and is cast back to Limit on read.
			packer.Pack((int)value.EnableSoftLimit);
			packer.Pack(value.EnableLimitSensor);
			packer.Pack(value.MinimumVelocity);
			packer.Pack(value.StepWidth);
		}

		protected override MotorAxisParameterSet UnpackFromCore(Unpacker unpacker)
		{
			var result = new MotorAxisParameterSet();
			// Consumes the array header without using its count, so the seven reads below rely
			// only on the packed order.
			unpacker.GetArrayHeader();
			result.UnitsPerStep = unpacker.ReadDouble();
			result.MaximumSoftLimit = unpacker.ReadDouble();
			result.MinimumSoftLimit = unpacker.ReadDouble();
			result.EnableSoftLimit = (Limit)unpacker.ReadInt32();
			result.EnableLimitSensor = unpacker.ReadBool();
			result.MinimumVelocity = unpacker.ReadDouble();
			result.StepWidth = unpacker.ReadDouble();
			return result;
		}
	}
}
