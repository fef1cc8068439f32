/*
 * Installs custom MessagePack serializers for the listed types into one SerializationContext, so
 * that later packing and unpacking through that context uses them. Serializers are built and
 * registered one at a time in a fixed order. Some, like the wobble serializer, fetch the
 * serializers of their member types from the same context in their constructors, so those must
 * already be registered. The Rpc object is passed only to the constructors that take it.
 */
using MsgPack;
using MsgPack.Serialization;
using OBNELIN.MsgPack.Rpc;

namespace OBNELIN.SPICE3.MsgPack.CustomSerialization
{
    public static class SerializerRegistration
    {
        /// <summary>
        /// Call this before the context packs or unpacks any of these types, because a lookup made
        /// earlier would not find the custom serializers yet.
        /// </summary>
        public static void RegisterAll(SerializationContext context, Rpc rpc)
        {
            // The point types come first because serializers further down, such as
            // CustomWobbleSettingsSerializer, look them up in their constructors. Moving these
            // lines lower would leave those serializers with whatever the context returned for the
            // point type at that moment.
            context.Serializers.Register(new CustomPoint4DSerializer(context));
            context.Serializers.Register(new CustomPoint3DSerializer(context));
            context.Serializers.Register(new CustomPoint2DSerializer(context));
            context.Serializers.Register(new CustomPoint3DIntSerializer(context));
            context.Serializers.Register(new CustomListExecutionStatsSerializer(context));
            context.Serializers.Register(new CustomAxisParameterSetSerializer(context));
            context.Serializers.Register(new CustomVolumeSerializer(context));
            context.Serializers.Register(new CustomTransform3DSerializer(context));
            // Relies on CustomPoint2DSerializer being registered above, since its constructor
            // fetches the Point2D serializer from this context and keeps it.
            context.Serializers.Register(new CustomWobbleSettingsSerializer(context));
            context.Serializers.Register(new CustomSkyWritingSettingsSerializer(context, rpc));

            context.Serializers.Register(new CustomPositionsSerializer(context));
            context.Serializers.Register(new CustomTimeZoneSerializer(context));
            context.Serializers.Register(new CustomEventStatusSerializer(context));
            context.Serializers.Register(new CustomEventConfigSerializer(context, rpc));

            // Types later in this list may depend on earlier ones in the same way, so a new
            // serializer is best added after the serializers of its member types.
            context.Serializers.Register(new CustomIOPinmappingSerializer(context));
            context.Serializers.Register(new CustomPortConfigSerializer(context, rpc));
            context.Serializers.Register(new CustomGpioConfigSerializer(context, rpc));
            context.Serializers.Register(new CustomAdapterBoardConfigSerializer(context, rpc));
            context.Serializers.Register(new CustomLaserConfigSerializer(context, rpc));
            context.Serializers.Register(new CustomMotfSourceSerializer(context));
            context.Serializers.Register(new CustomMotfConfigSerializer(context, rpc));
            context.Serializers.Register(new CustomQuadratureDecoderModuleSerializer(context));
            context.Serializers.Register(new CustomQuadratureDecoderConfigSerializer(context, rpc));
            context.Serializers.Register(new CustomOpticalParametersSerializer(context, rpc));
            context.Serializers.Register(new CustomProcessVariablesSerializer(context, rpc));
            context.Serializers.Register(new CustomScanHeadConfigSerializer(context, rpc));
            context.Serializers.Register(new CustomScannerConfigSerializer(context, rpc));
            context.Serializers.Register(new CustomTraceBufferConfig0Serializer(context));
            context.Serializers.Register(new CustomTraceBufferConfig1Serializer(context));
            context.Serializers.Register(new CustomTraceBufferConfig2Serializer(context));
            context.Serializers.Register(new CustomTraceBufferConfig3Serializer(context));
            context.Serializers.Register(new CustomTraceBufferConfigSerializer(context, rpc));
            context.Serializers.Register(new CustomFontSerializer(context));
            context.Serializers.Register(new CustomSpiModuleSerializer(context));
            context.Serializers.Register(new CustomSpiConfigSerializer(context, rpc));
            context.Serializers.Register(new CustomScannerMonitoringConfigSerializer(context));
            context.Serializers.Register(new CustomSystemConfigSerializer(context, rpc));
            context.Serializers.Register(new CustomSerialPortConfigSerializer(context, rpc));
            context.Serializers.Register(new CustomMotorAxisParameterSetSerializer(context));
            context.Serializers.Register(new CustomMotorAxisVariablesSerializer(context));
            context.Serializers.Register(new CustomMotorConfigSerializer(context, rpc));
            context.Serializers.Register(new CustomMotorVariablesSerializer(context, rpc));
        }
    }
}
