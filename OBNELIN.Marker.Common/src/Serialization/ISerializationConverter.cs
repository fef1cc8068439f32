using System.IO;

namespace OBNELIN.Marker.Common.Serialization
{
    /// <summary>Writes a T to a stream and reads it back as an R (the loaded value with its findings).</summary>
    public interface ISerializationConverter<T, R>
    {
        string SerializationType { get; }
        string SerializationLabel { get; }
        int SerializationVersion { get; }
        void Serialize(T value, Stream targetStream);
        R Deserialize(Stream sourceStream);
    }
}
