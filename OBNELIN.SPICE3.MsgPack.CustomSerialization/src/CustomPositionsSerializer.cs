using MsgPack;
using MsgPack.Serialization;
using OBNELIN.MsgPack.Rpc;
using OBNELIN.SPICE3.Utils;

namespace OBNELIN.SPICE3.MsgPack.CustomSerialization
{
    /// <summary>
    /// Represents the custom serializer for <see cref="Positions"/> class.
    /// </summary>
    public class CustomPositionsSerializer : CustomSerializer<Positions>
    {
        /// <summary>
        /// Contains the serializer for <see cref="Point3D"/> used for either
        /// head and motf gals serialization.
        /// </summary>
        private readonly MessagePackSerializer<Point3D> _p3dSerializer;

        /// <summary>
        /// Contains the serializer for <see cref="Point4D"/> used for both
        /// nominal and actual position arrays.
        /// </summary>
        private readonly MessagePackSerializer<Point4D> _p4dSerializer;

        /// <summary>
        /// Initializes a new instance of <see cref="CustomPositionsSerializer"/> class.
        /// </summary>
        /// <param name="serializationContext">Used during serialization context, given from .NET deserializer.</param>
        public CustomPositionsSerializer(SerializationContext serializationContext)
            : base(serializationContext)
        {
            // Get required serializers
            _p3dSerializer = serializationContext.Serializers.Get<Point3D>(serializationContext);
            _p4dSerializer = serializationContext.Serializers.Get<Point4D>(serializationContext);
        }

        /// <summary>Pack the positions monitoring object to stream.</summary>
        /// <param name="packer">The msgpack packer.</param>
        /// <param name="value">positions object to serialize.</param>
        protected override void PackToCore(Packer packer, Positions value)
        {
            // Seven elements: five single points, then the actual and head arrays, each with its
            // own header.
            packer.PackArrayHeader(7);
            packer.Pack(value.NominalBeforeTransformation, SerializationContext);
            packer.Pack(value.NominalAfterTransformation, SerializationContext);
            packer.Pack(value.Laser, SerializationContext);
            packer.Pack(value.User, SerializationContext);
            // The first five values are packed through the serialization context, which resolves
            // the registered Point4D and Point3D serializers.
            packer.Pack(value.Motf, SerializationContext);

            // Actual and Head must not be null here: Length is read directly, unlike the null
            // check used for OnOffPattern in the process variables serializer.
            packer.PackArrayHeader(value.Actual.Length);
            foreach (var a in value.Actual) packer.Pack(a, SerializationContext);

            packer.PackArrayHeader(value.Head.Length);
            foreach (var h in value.Head) packer.Pack(h, SerializationContext);
        }

        /// <summary>Unpack a positions monitoring object from stream.</summary>
        /// <param name="unpacker">The msgpack unpacker.</param>
        /// <returns>Deserialized positions object.</returns>
        protected override Positions UnpackFromCore(Unpacker unpacker)
        {
            // Get the array header to check for correct length
            unpacker.GetArrayHeader();

            // The first two values are 4D points and the next three 3D points; swapping the order
            // here or in PackToCore makes each side read the wrong shape.
            unpacker.Read();
            Point4D nominalBeforeTransformation = _p4dSerializer.UnpackFrom(unpacker);

            unpacker.Read();
            Point4D nominalAfterTransformation = _p4dSerializer.UnpackFrom(unpacker);

            unpacker.Read();
            Point3D laser = _p3dSerializer.UnpackFrom(unpacker);

            unpacker.Read();
            Point3D user = _p3dSerializer.UnpackFrom(unpacker);

            unpacker.Read();
            Point3D motf = _p3dSerializer.UnpackFrom(unpacker);

            // Deserialize actual (Point 4D) array
            uint length = unpacker.ReadArrayHeader();
            // Array sizes come from the received headers, so the number of actual and head
            // positions follows the sender; a count of zero yields an empty array.
            Point4D[] actual = new Point4D[length];
            for (uint i = 0; i < length; i++)
            {
                unpacker.Read();
                // Each element is its own nested array, so Read must step onto it before the
                // Point4D serializer reads the coordinates.
                actual[i] = _p4dSerializer.UnpackFrom(unpacker);
            }

            // Deserialize head positions array
            length = unpacker.ReadArrayHeader();
            Point3D[] head = new Point3D[length];
            for (uint i = 0; i < length; i++)
            {
                unpacker.Read();
                head[i] = _p3dSerializer.UnpackFrom(unpacker);
            }

            // The object is built through its constructor at the end, once every value has been
            // read.
            return new Positions(nominalBeforeTransformation, nominalAfterTransformation, laser, user, motf, actual, head);
        }
    }
}
