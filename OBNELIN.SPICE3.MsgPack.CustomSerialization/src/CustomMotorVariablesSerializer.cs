/*
 * Serializes motor motion variables as a four-element array: config version, coordinated velocity,
 * coordinated acceleration and the per-axis variables array. Unpacking reads the same positions in
 * order and hands each axis element to the MotorAxisVariables serializer taken from the context.
 */
using System.Collections.Generic;
using MsgPack;
using MsgPack.Serialization;
using OBNELIN.SPICE3.Utils;

namespace OBNELIN.SPICE3.MsgPack.CustomSerialization
{
	public class CustomMotorVariablesSerializer : CustomConfigSerializer<MotorVariables>
	{
		private readonly MessagePackSerializer<MotorAxisVariables> _maSerializer;

		public CustomMotorVariablesSerializer(SerializationContext serializationContext, OBNELIN.MsgPack.Rpc.Rpc rpc) : base(serializationContext,rpc)
		{

			_maSerializer = serializationContext.Serializers.Get<MotorAxisVariables>(serializationContext);

		}

		protected override void PackToCore(Packer packer, MotorVariables value)
		{
			// There are four top-level items, and the axes array counts as one of them.
			packer.PackArrayHeader(4);
			packer.Pack(((ConfigBase)value).ConfigVersion);
			packer.Pack(value.CoordinatedVelocity);
			packer.Pack(value.CoordinatedAcceleration);
			packer.PackArray(value.Axes, SerializationContext);

		}

		protected override MotorVariables UnpackFromCore(Unpacker unpacker)
		{
			var result = new MotorVariables();
			MsgPackSerializerHelper.GetArrayHeader(unpacker);
			MsgPackSerializerHelper.SetAndVerifyConfigVersion(result, MsgPackSerializerHelper.ReadInt32(unpacker));

			result.CoordinatedVelocity = MsgPackSerializerHelper.ReadDouble(unpacker);
			result.CoordinatedAcceleration = MsgPackSerializerHelper.ReadDouble(unpacker);
			// This is the number of axis entries; the loop runs that many times, and zero yields
			// an empty Axes array.
			uint len = MsgPackSerializerHelper.ReadArrayHeader(unpacker);
			var axes = new List<MotorAxisVariables>();


			for (int i = 0; i<len; i++)
			{
				// Advances onto the axis element so the per-axis serializer starts at its array
				// header.
				unpacker.Read();

				axes.Add(_maSerializer.UnpackFrom(unpacker));
			}
			result.Axes = axes.ToArray();


			return result;
		}
	}
}
