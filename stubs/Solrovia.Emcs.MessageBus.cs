// Stand-in for the maker's Solrovia.Emcs.MessageBus library: the logical address of a component.
using System.Runtime.Serialization;

namespace Solrovia.Emcs.MessageBus
{
    [DataContract]
    public class BaseLogicalAddress
    {
        public BaseLogicalAddress(string name)
        {
            Name = name;
        }

        [DataMember]
        public string Name { get; private set; }

        public override bool Equals(object obj)
        {
            var other = obj as BaseLogicalAddress;
            return other != null && other.Name == Name;
        }

        public override int GetHashCode()
        {
            return Name == null ? 0 : Name.GetHashCode();
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
