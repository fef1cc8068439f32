/*
 * Serializes a motor configuration as a two-element array: its config version, then an array of
 * per-axis parameter sets. Unpacking reads the version through the helper's check, then builds
 * each axis with the MotorAxisParameterSet serializer the constructor takes from the context.
 */
using System.Collections.Generic;
using OBNELIN.SPICE3.Utils;
using MsgPack;
using MsgPack.Serialization;

namespace OBNELIN.SPICE3.MsgPack.CustomSerialization
{
	public class CustomMotorConfigSerializer : CustomConfigSerializer<MotorConfig>
	{
		private readonly MessagePackSerializer<MotorAxisParameterSet> _maSerializer;
		private readonly MessagePackSerializer<Transform3D> _t3dSerializer;

		public CustomMotorConfigSerializer(SerializationContext serializationContext, OBNELIN.MsgPack.Rpc.Rpc rpc) : base(serializationContext, rpc)
		{
			_t3dSerializer = serializationContext.Serializers.Get<Transform3D>(serializationContext);
			_maSerializer = serializationContext.Serializers.Get<MotorAxisParameterSet>(serializationContext);
		}

		protected override void PackToCore(Packer packer, MotorConfig value)
		{
			packer.PackArrayHeader(2);
			packer.Pack(((ConfigBase)value).ConfigVersion);
			// Axes become one nested array, which is the second top-level element.
			packer.PackArray(value.Axes, SerializationContext);


		}

		protected override MotorConfig UnpackFromCore(Unpacker unpacker)
		{
			var result = new MotorConfig();
			MsgPackSerializerHelper.GetArrayHeader(unpacker);
			MsgPackSerializerHelper.SetAndVerifyConfigVersion(result, MsgPackSerializerHelper.ReadInt32(unpacker));
			// This is the length of the axes array, and a zero length leaves Axes as an empty
			// array.
			uint len = MsgPackSerializerHelper.ReadArrayHeader(unpacker);
			var axes = new List<MotorAxisParameterSet>();
			for (int i = 0; i < len; i++)
			{
				// Each axis element must be the current item before UnpackFrom starts, so three
				// axes take three Read and UnpackFrom pairs.
				unpacker.Read(); // move unpacker forward
				axes.Add(_maSerializer.UnpackFrom(unpacker));
			}
			result.Axes = axes.ToArray();
			return result;
		}
	}
}
