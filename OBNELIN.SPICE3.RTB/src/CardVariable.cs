/*
 * Holds a named value of type T as a data contract so a serializer can write it to disk and read
 * it back; the derived type adds one boolean flag, and the KnownType attributes name the closed
 * types the serializer accepts.
 */
using System.Runtime.Serialization; 

namespace OBNELIN.SPICE3.RTB
{
    [DataContract]
    [KnownType(typeof(CardVariable<bool>))]
    [KnownType(typeof(CardVariable<int>))]
    public class CardVariable<T> : ICardVariable<T>
    {
        [DataMember]
        public string? Name { get; set; }
        [DataMember]
        public T Value { get; set; }

        public CardVariable(string name, T value)
        {
            this.Name = name;
            this.Value = value;
        }

        public string GetName()
        {
            // The null-forgiving operator assumes Name was set, as the constructor does.
            return Name!;
        }
    }

    [DataContract]
    [KnownType(typeof(ExtendedCardVariable<bool>))]
    public class ExtendedCardVariable<T> : CardVariable<T>
    {
        [DataMember]
        public bool ExtraParam { get; set; }

        public ExtendedCardVariable(string name, T value, bool extraParam) : base(name, value)
        {
            this.ExtraParam = extraParam;
        }
    }
}
