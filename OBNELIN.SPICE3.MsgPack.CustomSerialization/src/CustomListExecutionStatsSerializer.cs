/*
 * Writes ListExecutionStats as a five-element array: two integer vector counts, then doubles for
 * computation time, execution time and computation time per micro vector. Reading follows the same
 * order.
 */
using MsgPack;
using MsgPack.Serialization;

namespace OBNELIN.SPICE3.MsgPack.CustomSerialization
{
    public class CustomListExecutionStatsSerializer : CustomSerializer<ListExecutionStats>
    {
        // ReSharper disable once UnusedMember.Global
        public CustomListExecutionStatsSerializer(SerializationContext serializationContext) : base(serializationContext)
        {
        }

        protected override void PackToCore(Packer packer, ListExecutionStats value)
        {
            // The order here must match the reads below: macro vectors, micro vectors, then the
            // three times.
            packer.PackArrayHeader(5);
            packer.Pack(value.MacroVectors);
            packer.Pack(value.MicroVectors);
            packer.Pack(value.ComputationTime);
            packer.Pack(value.ExecutionTime);
            packer.Pack(value.ComputationTimePerMicroVector);
        }
        
        protected override ListExecutionStats UnpackFromCore(Unpacker unpacker)
        {
            var value = new ListExecutionStats();
            MsgPackSerializerHelper.GetArrayHeader(unpacker);
            value.MacroVectors = MsgPackSerializerHelper.ReadInt32(unpacker);
            value.MicroVectors = MsgPackSerializerHelper.ReadInt32(unpacker);
            value.ComputationTime = MsgPackSerializerHelper.ReadDouble(unpacker);
            value.ExecutionTime = MsgPackSerializerHelper.ReadDouble(unpacker);
            // ReSharper disable once UnusedVariable
            var dataProbem = MsgPackSerializerHelper.ReadDouble(unpacker);
            // The fifth element has been read, so the whole array is consumed. Its value is not
            // stored, so ComputationTimePerMicroVector keeps whatever a new instance holds.
            return value;
        }
    }
}
