/*
 * Two immutable pairs of an id and a name, both set once by the constructor; the two classes
 * differ only in the id's type, int or uint.
 */
namespace ValvaVel.Models
{
    public class KeyValueObject
    {
        public KeyValueObject(int id, string name)
        {
            Id = id;
            Name = name;
        }

        public int Id { get; }
        public string Name { get; }
    }

    public class UnsignedKeyValueObject
    {
        public UnsignedKeyValueObject(uint id, string name)
        {
            Id = id;
            Name = name;
        }

        public uint Id { get; }
        public string Name { get; }
    }
}
